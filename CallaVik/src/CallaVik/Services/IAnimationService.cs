/*
 * Contract that keeps a settable list of AnimationController entries, accepts registrations, sends
 * start requests and exposes a RegisterAnimation event.
 */
using CallaVik.Model;
using System;
using System.Collections.Generic;

namespace CallaVik.Services
{
    public interface IAnimationService
    {
        List<AnimationController> AnimationControllers { get; set; }

        event EventHandler<AnimationController> RegisterAnimation;

        void RegisterForAnimation(AnimationController animationController);

        void SendStartAnimation(AnimationController animationController);
    }
}
