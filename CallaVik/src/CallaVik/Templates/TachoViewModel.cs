/*
 * Turns GPS readings into a whole-number speed for a speedometer view, in the unit chosen in
 * settings. The constructor loads the unit, reloads it whenever settings change, and then
 * subscribes to GPS updates, so each reading uses the latest unit. Speed and SpeedProgress get the
 * same rounded value.
 */
using System;
using Xamarin.Essentials;
using static System.Math;
using CallaVik.Services;
using ZalteVo.Services;
using ZalteVo.RESX;
using Shiny.Locations;
using Xamarin.CommunityToolkit.ObjectModel;

namespace CallaVik.Templates
{
   public class TachoViewModel : TemplateModelBase
   {
      /// <summary>
      /// Multiplying metres per second by 3.6 gives km/h.
      /// </summary>
      public const double KmhFaktor = 3.6;
      public const double MeilenFaktor = 2.23694;

      private string _currentUnit;
      public string CurrentUnit
      {
         get { return _currentUnit; }
         set { SetProperty(ref _currentUnit, value); }
      }

      private double _speed;
      public double Speed
      {
         get { return _speed; }
         set { SetProperty(ref _speed, value); }
      }

      private double _speedProgress;
      public double SpeedProgress
      {
         get { return _speedProgress; }
         set { SetProperty(ref _speedProgress, value); }
      }

      public IGpsService GpsService { get; }


      public TachoViewModel(IGpsService gpsService)
      {
         LoadSettings();

         SettingsViewModel.SettingsHasChange += (s, e) => 
         {
            LoadSettings();
         };

         GpsService = gpsService;

         GpsService.SendGpsDataHasChanged += GpsService_SendGpsDataHasChanged;
      }

      private void LoadSettings()
      {
         CurrentUnit = AppSettingsService.CurrentUnit;

         // An empty or null setting falls back to AppResources.SMPHText.
         if (string.IsNullOrEmpty(CurrentUnit))
         {
            CurrentUnit = AppResources.SMPHText;
         }
      }

      private void GpsService_SendGpsDataHasChanged(object sender, IGpsReading e)
      {
         double ergebnis = 0;

         // A reading of -1 is skipped, so Speed keeps its last value.
         if (e.Speed != -1)
         {
            if (CurrentUnit == AppResources.SKMHText)
            {
               // For example, 10 m/s times 2.23694 gives 22.37, which MilesToKilometers turns into
               // about 36.0, rounded to 36.
               ergebnis = e.Speed * MeilenFaktor;
               ergebnis = UnitConverters.MilesToKilometers(ergebnis);
            }
            else
            {
               ergebnis = e.Speed * KmhFaktor;
               ergebnis = UnitConverters.KilometersToMiles(ergebnis);
            }

            // AwayFromZero turns 36.5 into 37, where banker's rounding would give 36.
            Speed = System.Math.Round(ergebnis, MidpointRounding.AwayFromZero);
            SpeedProgress = Speed;
         }
      }

   }
}
