/*
 * Bundles a switch, an all-off flag and an initial title string, all set by one constructor.
 */
namespace CallaVik.Controls
{
    public class SwitchRadioButtonModel
    {
        public SELSALIOSwitch ClickedSwitch { get; set; }
        /// <summary>
        /// The constructor always overwrites this false default with its argument.
        /// </summary>
        public bool AllOff { get; set; } = false;
        public string InitTitleState
        {
            get; set;
        }
        public SwitchRadioButtonModel(SELSALIOSwitch clickedSwitch, bool allOff, string initTitleState)
        {
            ClickedSwitch = clickedSwitch;
            AllOff = allOff;
            InitTitleState = initTitleState;
        }
    }
}
