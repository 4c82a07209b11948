/*
 * Defines a schema block for a control element (a resistor, a key or any other switch) that has
 * two connection anchors: one toward the controller and one toward a DSP cell. The constructor
 * builds both anchors and routes their connection event to ConnectionPoint_LeftButtonDown. It also
 * sets each anchor's own type from the block type and records in CorrespondingAnchors the type a
 * partner anchor must have. While a connection is being made, ApplyAnchorFilter marks the anchors
 * that cannot take the given node as filtered out, and DiscardAnchorFilter clears those marks
 * afterwards. GetAnchorConnectionNode and UpdateConnectionPoints provide anchor positions relative
 * to the parent visual.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace ChipStudio
{
    public partial class SchemaBlock_Control : SchemaBlock
    {
        /// <summary>
        /// These are indices into ConnectionPointsList and CorrespondingAnchors; each anchor's
        /// Number equals its index because the constructor sets Number = i.
        /// </summary>
        public const int TO_CONTROLLER_POINT_INDEX = 0;
        public const int TO_DSP_CELL_POINT_INDEX = 1;
        const int CONNECTION_POINTS_COUNT = 2;
        public List<Anchor> ConnectionPointsList;
        /// <summary>
        /// For each anchor index, this holds the anchor type that a node from another block must
        /// carry for ApplyAnchorFilter to leave this anchor selectable.
        /// </summary>
        private Anchor.Anchors[] CorrespondingAnchors = new Anchor.Anchors[CONNECTION_POINTS_COUNT];


        public SchemaBlock_Control(string moduletype, SchemaBlockTypes blocktype) : base()
        {
            InitializeComponent();
            // Lets the XAML bind to this block's own properties.
            this.DataContext = this;
            ModuleType = moduletype;
            BlockType = blocktype;
            ConnectionPointsList = new List<Anchor>();
            for (int i = 0; i < CONNECTION_POINTS_COUNT; i++)
            {
                Anchor a = new Anchor();
                a.Number = i;
                a.IsActivated = true;
                a.AnchorConnection += new Anchor.AnchorConnectionEventHandler(ConnectionPoint_LeftButtonDown);
                ConnectionPointsList.Add(a);
            }
            // Only the controller-side types depend on the block type; the DSP cell side is the
            // same in all three branches. Any block type other than Resistor or Key takes the
            // switch branch.
            if (BlockType == SchemaBlockTypes.Resistor)
            {
                ConnectionPointsList[TO_CONTROLLER_POINT_INDEX].Type = Anchor.Anchors.FromPOTToADC;
                CorrespondingAnchors[TO_CONTROLLER_POINT_INDEX] = Anchor.Anchors.FromADCToPOT;
                ConnectionPointsList[TO_DSP_CELL_POINT_INDEX].Type = Anchor.Anchors.FromPOTKeySwitchToDSPCell;
                CorrespondingAnchors[TO_DSP_CELL_POINT_INDEX] = Anchor.Anchors.FromDSPCellToPOTKeySwitch;
            }
            else
                if (BlockType == SchemaBlockTypes.Key)
                {
                    ConnectionPointsList[TO_CONTROLLER_POINT_INDEX].Type = Anchor.Anchors.FromKeyToController;
                    CorrespondingAnchors[TO_CONTROLLER_POINT_INDEX] = Anchor.Anchors.FromControllerToKey;
                    ConnectionPointsList[TO_DSP_CELL_POINT_INDEX].Type = Anchor.Anchors.FromPOTKeySwitchToDSPCell;
                    CorrespondingAnchors[TO_DSP_CELL_POINT_INDEX] = Anchor.Anchors.FromDSPCellToPOTKeySwitch;
                }
                else
                {
                    ConnectionPointsList[TO_CONTROLLER_POINT_INDEX].Type = Anchor.Anchors.FromSwitchToController;
                    CorrespondingAnchors[TO_CONTROLLER_POINT_INDEX] = Anchor.Anchors.FromControllerToSwitch;
                    ConnectionPointsList[TO_DSP_CELL_POINT_INDEX].Type = Anchor.Anchors.FromPOTKeySwitchToDSPCell;
                    CorrespondingAnchors[TO_DSP_CELL_POINT_INDEX] = Anchor.Anchors.FromDSPCellToPOTKeySwitch;
                }
            ConnectionPointsList[TO_DSP_CELL_POINT_INDEX].Margin = new Thickness(30,0,0,0); //little crutch
            // This is assigned after the types and margin are set, so the list shown already holds
            // the finished anchors.
            ConnectionPoints.ItemsSource = ConnectionPointsList;
        }


        //SchemaBlock implementation
        public override void UpdateConnectionPoints()
        {
          // Skipped when the parent is not a Visual, which leaves the anchors' centres unchanged.
          if (Parent as Visual != null)
            foreach (Anchor connectionPoint in ConnectionPointsList)
              connectionPoint.UpdateCenterRelativeTo(Parent as Visual);
        }

        public override ConnectionNode GetAnchorConnectionNode(int AnchorNumber)
        {
          // Returns null when no anchor has the given number; with anchors numbered 0 and 1, any
          // other value gives null.
          foreach (Anchor connectionPoint in ConnectionPointsList)
            if (connectionPoint.Number == AnchorNumber)
            {
              return new ConnectionNode(FullName, AnchorNumber, connectionPoint.RelativeCenter, connectionPoint.Type);
            }
          return null;
        }

        public override void ApplyAnchorFilter(ConnectionNode Node)
        {
          // A node from another block keeps only the anchors whose required partner type matches;
          // for example, a node of type FromADCToPOT leaves only a Resistor's controller anchor
          // active. A node from this block keeps only its own anchor.
          if (FullName != Node.BlockName)
          {
            // Anchors are only flagged here, never unflagged, so DiscardAnchorFilter must run
            // before a different filter is applied.
            for (int i = 0; i < ConnectionPointsList.Count; i++)
            {
                if (Node.AnchorType != CorrespondingAnchors[i])
                    ConnectionPointsList[i].IsFilteredOut = true;
            }
          }
          else
          {
            for (int i = 0; i < ConnectionPointsList.Count; i++)
            {
                if (Node.AnchorNumber != ConnectionPointsList[i].Number)
                    ConnectionPointsList[i].IsFilteredOut = true;
            }
          }
        }

        public override void DiscardAnchorFilter()
        {
          foreach (Anchor connectionPoint in ConnectionPointsList)
            if (connectionPoint.IsFilteredOut)
              connectionPoint.IsFilteredOut = false;
        }

        protected override void Dispose(bool disposing)
        {
          // When disposing is false, nothing is unsubscribed and base.Dispose is not called.
          if (disposing)
          {
            foreach (Anchor connectionPoint in ConnectionPointsList)
                connectionPoint.AnchorConnection -= ConnectionPoint_LeftButtonDown;
            base.Dispose(disposing);
            return;
          }
        }
    }
}
