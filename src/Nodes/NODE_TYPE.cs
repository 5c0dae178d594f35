/*
 * Lists the kinds of node a diagram can hold.
 */
namespace DiagramCreator.Nodes
{
    public enum NODE_TYPE
    {
      DECISSION_NODE,
      ACTION_NODE,
      START_POINT,
      END_POINT,
      NOTE_NODE
    }
}
