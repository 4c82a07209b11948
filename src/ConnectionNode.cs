/*
 * Immutable endpoint of a connection, fixed at construction: the block name, the anchor number,
 * its position and its anchor type.
 */
namespace ChipStudio
{
    public class ConnectionNode
    {
        public string BlockName { get; }
        public int AnchorNumber { get; }
        public LinePoint AnchorPoint { get; }
        public Anchor.Anchors AnchorType { get; }

        public ConnectionNode(string blockname, int anchornumber, LinePoint anchorpoint, Anchor.Anchors anchortype)
        {
            BlockName = blockname;
            AnchorNumber = anchornumber;
            AnchorPoint = anchorpoint;
            AnchorType = anchortype;
        }
    }
}
