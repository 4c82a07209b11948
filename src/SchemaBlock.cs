using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ChipStudio
{
    /// <summary>
    /// The base of every block on the canvas. It has no XAML of its own, since the block XAML
    /// files use it as their root element.
    /// </summary>
    public abstract class SchemaBlock : UserControl, ISchemaElement, IDisposable, INotifyPropertyChanged
    {
        public enum SchemaBlockTypes
        {
            Controller,
            DSP_I2C,
            DSPCellAnalog,
            DSPCellDiscrete,
            Resistor,
            Key,
            Switch,
            LED
        };

        private static readonly string ElementType_Block = (string)Application.Current.FindResource("ElementTypeBlock");
        private static readonly string BlockTitleSeparator = (string)Application.Current.FindResource("BlockTitleSeparator");
        /// <summary>
        /// Joins a DSP cell's title to its DSP's title in FullName.
        /// </summary>
        private const string FullNameSeparator = " @ ";

        private string title;
        private string subtitle;
        private bool isselected;
        private Point upperleftpoint;
        private Point clickpoint;
        private Action<ConnectionNode> ConnectionHandler;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The frame that shows the selection keeps its width, so selecting moves no anchor.
        /// </summary>
        protected SchemaBlock()
        {
            BorderThickness = new Thickness(2);
            BorderBrush = Brushes.Transparent;
        }

        public string ElementType
        {
            get { return ElementType_Block; }
        }

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                NotifyPropertyChanged("FullName");
            }
        }

        public string SubTitle
        {
            get { return subtitle; }
            set
            {
                subtitle = value;
                NotifyPropertyChanged("FullName");
            }
        }

        /// <summary>
        /// Unique on the canvas: a DSP cell carries its DSP's title as SubTitle, and two DSPs may
        /// hold cells of the same title. A saved null SubTitle reopens as "", so both count alike.
        /// </summary>
        public string FullName
        {
            get { return string.IsNullOrEmpty(SubTitle) ? Title : Title + FullNameSeparator + SubTitle; }
        }

        public string ModuleType { get; set; }
        public SchemaBlockTypes BlockType { get; set; }
        public int SchemaIndex { get; set; }

        public virtual byte CoreID
        {
            get { return 0; }
        }

        public bool IsSelected
        {
            get { return isselected; }
            set
            {
                isselected = value;
                BorderBrush = value ? Brushes.RoyalBlue : Brushes.Transparent;
            }
        }

        /// <summary>
        /// Places the block on its Canvas and refreshes its anchor centres there.
        /// </summary>
        public Point UpperLeftPoint
        {
            get { return upperleftpoint; }
            set
            {
                upperleftpoint = value;
                Canvas.SetLeft(this, value.X);
                Canvas.SetTop(this, value.Y);
                (Parent as UIElement)?.UpdateLayout();
                UpdateConnectionPoints();
            }
        }

        public static bool TryParse(string Value, out SchemaBlockTypes Result)
        {
            Result = SchemaBlockTypes.Controller;
            foreach (SchemaBlockTypes BlockType in Enum.GetValues(typeof(SchemaBlockTypes)))
            {
                if (BlockType.ToString() == Value)
                {
                    Result = BlockType;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Titles are module name + separator + index; this reads the index back.
        /// </summary>
        public void GetIndexFromTitle()
        {
            int Index;
            int Position = (Title != null) ? Title.LastIndexOf(BlockTitleSeparator) : -1;
            if (Position != -1 && int.TryParse(Title.Substring(Position + BlockTitleSeparator.Length), out Index))
            {
                SchemaIndex = Index;
            }
        }

        public void AddConnectionEventHandler(Action<ConnectionNode> Handler)
        {
            ConnectionHandler += Handler;
        }

        /// <summary>
        /// Where the block was grabbed, relative to its upper left corner.
        /// </summary>
        public Point ClickPoint()
        {
            return clickpoint;
        }

        protected void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            clickpoint = e.GetPosition(this);
        }

        /// <summary>
        /// Every block hooks this to its anchors' AnchorConnection.
        /// </summary>
        protected void ConnectionPoint_LeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UpdateConnectionPoints();
            ConnectionNode Node = GetAnchorConnectionNode((sender as Anchor).Number);
            if (Node != null)
            {
                ConnectionHandler?.Invoke(Node);
            }
        }

        public abstract ConnectionNode GetAnchorConnectionNode(int AnchorNumber);
        public abstract void ApplyAnchorFilter(ConnectionNode Node);
        public abstract void DiscardAnchorFilter();
        public abstract void UpdateConnectionPoints();

        public virtual List<int> GetGPIOFunctions()
        {
            return new List<int>();
        }

        public virtual void SetGPIOFunctions(List<int> FuncList)
        {
        }

        #region Anchor lists

        // For the blocks whose anchors are one list, with the counterpart type of each anchor at
        // the same index.

        protected void UpdateConnectionPoints(List<Anchor> Points)
        {
            Visual Schema = Parent as Visual;
            if (Schema != null)
            {
                foreach (Anchor Item in Points)
                {
                    Item.UpdateCenterRelativeTo(Schema);
                }
            }
        }

        protected ConnectionNode GetAnchorConnectionNode(List<Anchor> Points, int AnchorNumber)
        {
            Anchor Item = Points.Find(p => p.Number == AnchorNumber);
            return (Item == null) ? null : new ConnectionNode(FullName, AnchorNumber, Item.RelativeCenter, Item.Type);
        }

        /// <summary>
        /// A wire from another block may end on the anchors whose counterpart is its type; one
        /// from this block only on the anchor it started from.
        /// </summary>
        protected void ApplyAnchorFilter(List<Anchor> Points, Anchor.Anchors[] CorrespondingAnchors, ConnectionNode Node)
        {
            for (int Index = 0; Index < Points.Count; Index++)
            {
                if ((FullName != Node.BlockName) ? (Node.AnchorType != CorrespondingAnchors[Index]) : (Node.AnchorNumber != Points[Index].Number))
                {
                    Points[Index].IsFilteredOut = true;
                }
            }
        }

        protected void DiscardAnchorFilter(List<Anchor> Points)
        {
            foreach (Anchor Item in Points)
            {
                Item.IsFilteredOut = false;
            }
        }

        #endregion

        protected void NotifyPropertyChanged(string PropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ConnectionHandler = null;
            }
        }

        #endregion
    }
}
