using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ChipStudio
{
    /// <summary>
    /// The round connection point of a block. A left click on an active anchor that is not
    /// filtered out raises AnchorConnection and is handled here, so the canvas neither selects
    /// nor drags.
    /// </summary>
    public partial class Anchor : UserControl
    {
        /// <summary>
        /// A wire joins an anchor to one whose type is its counterpart (From A To B with From B
        /// To A). EMPTY comes first, as the default of an unset entry.
        /// </summary>
        public enum Anchors
        {
            EMPTY,
            FromKeyToController,
            FromControllerToKey,
            FromSwitchToController,
            FromControllerToSwitch,
            FromPOTToADC,
            FromADCToPOT,
            FromEncoderAToController,
            FromControllerToEncoderA,
            FromEncoderBToController,
            FromControllerToEncoderB,
            FromPMButtonPToController,
            FromControllerToPMButtonP,
            FromPMButtonMToController,
            FromControllerToPMButtonM,
            FromLEDToController,
            FromControllerToLED,
            FromPOTKeySwitchToDSPCell,
            FromDSPCellToPOTKeySwitch,
            FromMasterToSlave_I2C,
            FromSlaveToMaster_I2C,
            FromMasterToSlave_SPI,
            FromSlaveToMaster_SPI,
            FromMasterToSlave_CS,
            FromSlaveToMaster_CS,
            ToPixel,
            FromPixel
        };

        public delegate void AnchorConnectionEventHandler(object sender, MouseButtonEventArgs e);
        public event AnchorConnectionEventHandler AnchorConnection;

        private bool isactivated;
        private bool isfilteredout;

        public int Number { get; set; }
        public Anchors Type { get; set; }

        /// <summary>
        /// The anchor's centre relative to the visual given to UpdateCenterRelativeTo. Each update
        /// makes a new LinePoint, so the nodes made before keep theirs.
        /// </summary>
        public LinePoint RelativeCenter { get; private set; } = new LinePoint();

        /// <summary>
        /// Only an active anchor is shown and takes connections.
        /// </summary>
        public bool IsActivated
        {
            get { return isactivated; }
            set
            {
                isactivated = value;
                Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Greyed out while a wire is drawn that cannot end here; it then takes no click.
        /// </summary>
        public bool IsFilteredOut
        {
            get { return isfilteredout; }
            set
            {
                isfilteredout = value;
                Dot.Fill = value ? Brushes.LightGray : Brushes.Gold;
            }
        }

        public Anchor()
        {
            InitializeComponent();
        }

        public static bool TryParse(string Value, out Anchors Result)
        {
            Result = Anchors.EMPTY;
            foreach (Anchors AnchorType in Enum.GetValues(typeof(Anchors)))
            {
                if (AnchorType.ToString() == Value)
                {
                    Result = AnchorType;
                    return true;
                }
            }
            return false;
        }

        public void UpdateCenterRelativeTo(Visual Ancestor)
        {
            if (Ancestor.IsAncestorOf(this))
            {
                Point Center = TransformToAncestor(Ancestor).Transform(new Point(ActualWidth / 2, ActualHeight / 2));
                RelativeCenter = new LinePoint() { X = Center.X, Y = Center.Y };
            }
        }

        private void Dot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsActivated && !IsFilteredOut)
            {
                e.Handled = true;
                AnchorConnection?.Invoke(this, e);
            }
        }
    }
}
