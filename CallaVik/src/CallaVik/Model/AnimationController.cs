using Xamarin.Forms;

namespace CallaVik.Model
{
    /// <summary>
    /// Names an animation, says whether it starts or stops, and carries what the page needs to
    /// run it.
    /// </summary>
    public class AnimationController
    {
        public string ElementName { get; set; }
        public Mode Mode { get; set; }
        public bool LoopMode { get; set; }
        public VisualElement Element { get; set; }
        public AnimationMode AnimationMode { get; set; }
        public uint Lenght { get; set; }
        public double Value { get; set; }
        public double ValueY { get; set; }
        public Easing Easing { get; set; }

        /// <summary>
        /// Read by a running loop between passes; false ends it.
        /// </summary>
        public bool Run { get; set; }

        /// <summary>
        /// Whether the normal start asks for GPS access.
        /// </summary>
        public bool RequestAccess { get; set; }
    }
}
