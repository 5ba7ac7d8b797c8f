// The start: runs the app on the phone stand-in (stubs/Phone), as a phone's platform project would.
using System;
using CallaVik;
using CallaVik.Interfaces;
using Shiny;
using Xamarin.Forms;
using ZalteVo.Services;

var phone = Phone.Phone.Start();
DependencyService.Register<ISoundManager, PhoneSoundManager>();
ShinyHost.Init(new ShinyDepStartup());
await AppSettingsService.LoadSettings();
phone.Show(() => new App());
phone.RunConsole(Console.In, Console.Out);

/// <summary>
/// The stand-in phone is never muted.
/// </summary>
class PhoneSoundManager : ISoundManager
{
    public bool OverrideSiledMode { get; set; }
    public bool IsDeviceMuted(bool overrideSiledMode = false) => false;
}
