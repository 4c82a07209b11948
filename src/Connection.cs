using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ChipStudio
{
    /// <summary>
    /// A wire on the canvas: a line through the anchor points of its nodes.
    /// </summary>
    public class Connection : Shape, ISchemaElement
    {
        private static readonly string ElementType_Connection = (string)Application.Current.FindResource("ElementTypeConnection");

        private bool isselected;

        public List<ConnectionNode> Nodes { get; } = new List<ConnectionNode>();

        public Connection()
        {
            Stroke = Brushes.Black;
            StrokeThickness = 2;
        }

        public string ElementType
        {
            get { return ElementType_Connection; }
        }

        public bool IsSelected
        {
            get { return isselected; }
            set
            {
                isselected = value;
                Stroke = value ? Brushes.RoyalBlue : Brushes.Black;
            }
        }

        public void AddNode(ConnectionNode Node)
        {
            Nodes.Add(Node);
            Redraw();
        }

        public void RemoveNodeAt(int Index)
        {
            Nodes.RemoveAt(Index);
            Redraw();
        }

        /// <summary>
        /// Replaces the node on Node's block and anchor, or the loose end (no block) with a
        /// loose end. The node is replaced whole: the loose end shares its LinePoint with the
        /// first node while a wire is drawn.
        /// </summary>
        public void Update(ConnectionNode Node)
        {
            for (int Index = 0; Index < Nodes.Count; Index++)
            {
                if (Nodes[Index].BlockName == Node.BlockName && (Node.BlockName == null || Nodes[Index].AnchorNumber == Node.AnchorNumber))
                {
                    Nodes[Index] = Node;
                    Redraw();
                    return;
                }
            }
        }

        /// <summary>
        /// -1 when no node is on that block.
        /// </summary>
        public int GetAnchorNumberInBlock(string BlockName)
        {
            foreach (ConnectionNode Node in Nodes)
            {
                if (Node.BlockName == BlockName)
                {
                    return Node.AnchorNumber;
                }
            }
            return -1;
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                StreamGeometry Line = new StreamGeometry();
                if (Nodes.Count > 1)
                {
                    using (StreamGeometryContext Context = Line.Open())
                    {
                        Context.BeginFigure(new Point(Nodes[0].AnchorPoint.X, Nodes[0].AnchorPoint.Y), false, false);
                        for (int Index = 1; Index < Nodes.Count; Index++)
                        {
                            Context.LineTo(new Point(Nodes[Index].AnchorPoint.X, Nodes[Index].AnchorPoint.Y), true, false);
                        }
                    }
                }
                Line.Freeze();
                return Line;
            }
        }

        private void Redraw()
        {
            InvalidateMeasure();
            InvalidateVisual();
        }
    }
}
