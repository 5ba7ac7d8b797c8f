/*
 * Contract for showing a titled prompt with a chosen keyboard, then calling either submit with a
 * string or cancel.
 */
using System;

using Xamarin.Forms;

namespace CallaVik.Interfaces
{
    public interface IDisplayPrompt
    {
        void DisplayPrompt(string Title, string Content, Keyboard keyboard, Action<string> SubmitAction, Action CancelAction);
    }
}
