/*
 * Tracks running view animations by element name and plays Xamarin.Forms animations on them.
 * SendStartAnimation only raises the RegisterAnimation event and does not touch the list.
 * RegisterForAnimation looks up a stored controller by ElementName. On Mode.Start it stores and
 * starts a new controller when none matches; on Mode.Stop it clears the stored controller's Run
 * flag and removes it. A looping animation's Run flag is the state shared between its play loop
 * and the stop path.
 */
using CallaVik.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace CallaVik.Services
{
    /// <summary>
    /// Service for handeling the start and stop of animations and their configuration.
    /// </summary>
    public class AnimationService : IAnimationService
    {
        /// <summary>
        /// The list of all animation controllers.
        /// </summary>
        public List<AnimationController> AnimationControllers { get; set; } = new List<AnimationController>();

        /// <summary>
        /// Event if a new animation should be registered.
        /// </summary>
        public event EventHandler<AnimationController> RegisterAnimation;

        /// <summary>
        /// Gets the current animation loop name. 
        /// </summary>
        public string CurrentAnimationLoop { get; private set; }

        /// <summary>
        /// Sends the start animation.
        /// </summary>
        /// <param name="animationController">The animation controller.</param>
        public void SendStartAnimation(AnimationController animationController)
        {
            // With no subscriber the null-conditional makes this a no-op.
            this.RegisterAnimation?.Invoke(this, animationController);
        }

        /// <summary>
        /// Registers for animation.
        /// </summary>
        /// <param name="animationController">The animation controller.</param>
        public void RegisterForAnimation(AnimationController animationController)
        {
            // Matching uses ElementName alone, so a second Start for an element already in the
            // list is ignored even if its mode or values differ.
            var controller = this.AnimationControllers.Where(a => a.ElementName == animationController.ElementName).FirstOrDefault();

            switch (animationController.Mode)
            {
                case Mode.Start:
                    if (controller == null)
                    {
                        this.AnimationControllers.Add(animationController);
                        StartAnimation(animationController);
                    }

                    break;
                case Mode.Stop:
                    if (controller != null)
                    {
                        // The stored instance is stopped, not the incoming one, because the play
                        // loop polls Run on the stored object; clearing Run on the incoming Stop
                        // controller would leave the loop running.
                        StopAnimation(controller);
                        this.AnimationControllers.Remove(controller);
                    }

                    break;
            }
        }

        /// <summary>
        /// As async void, the caller resumes at the first await and cannot await the animation's
        /// completion.
        /// </summary>
        private async void StartAnimation(AnimationController animationController)
        {
            // The !Run check keeps an already running controller from starting a second loop.
            if (animationController.LoopMode && !animationController.Run)
            {
                animationController.Run = true;
                var defaultScale = 1;

                // Run is read only between awaited passes, so after a stop the current pass
                // finishes before the loop exits.
                while (animationController.Run == true)
                {
                    switch (animationController.AnimationMode)
                    {
                        case AnimationMode.RelRotateTo:
                            // RelRotateTo is relative, so each pass adds Value degrees to the
                            // current rotation, e.g. Value 360 keeps spinning.
                            await animationController.Element.RelRotateTo(animationController.Value, animationController.Lenght, animationController.Easing);
                            break;
                        case AnimationMode.FadeTo:
                            // FadeTo and TranslateTo target absolute values, so passes after the
                            // first start where the previous one ended.
                            await animationController.Element.FadeTo(animationController.Value, animationController.Lenght, animationController.Easing);
                            break;
                        case AnimationMode.TranslateTo:
                            await animationController.Element.TranslateTo(animationController.Value, animationController.ValueY, animationController.Lenght, animationController.Easing);
                            break;
                        case AnimationMode.ScaleTo:
                            // Resetting to 1 before each pass makes the growth repeat, e.g. Value
                            // 1.5 animates 1 to 1.5 every pass instead of staying at 1.5.
                            animationController.Element.Scale = defaultScale;
                            await animationController.Element.ScaleTo(animationController.Value, animationController.Lenght, animationController.Easing);
                            break;
                        default:
                            break;
                    }
                }

                // Whatever the mode, the element's scale is set back to 1 once the loop ends.
                animationController.Element.Scale = defaultScale;
            }
            else
            {
                // A single pass that never sets Run; here ScaleTo starts from the element's
                // current scale without a reset.
                switch (animationController.AnimationMode)
                {
                    case AnimationMode.RelRotateTo:
                        await animationController.Element.RelRotateTo(animationController.Value, animationController.Lenght, animationController.Easing);
                        break;
                    case AnimationMode.FadeTo:
                        await animationController.Element.FadeTo(animationController.Value, animationController.Lenght, animationController.Easing);
                        break;
                    case AnimationMode.TranslateTo:
                        await animationController.Element.TranslateTo(animationController.Value, animationController.ValueY, animationController.Lenght, animationController.Easing);
                        break;
                    case AnimationMode.ScaleTo:
                        await animationController.Element.ScaleTo(animationController.Value, animationController.Lenght, animationController.Easing);
                        break;
                    default:
                        break;
                }
            }
        }

        private void StopAnimation(AnimationController animationController)
        {
            // Only the flag changes; an animation pass already in progress is not cancelled.
            animationController.Run = false;
        }
    }
}
