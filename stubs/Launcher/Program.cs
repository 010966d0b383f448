// The short start of the stand-in device: finds the activity marked MainLauncher in the Android head,
// starts it as Android does and runs the text screen on the typed commands from standard input.
using System;
using System.Linq;
using System.Reflection;

Type launcher = typeof(LanmeRen.Droid.MainActivity).Assembly.GetTypes()
    .First(t => t.GetCustomAttribute<Android.App.ActivityAttribute>()?.MainLauncher == true);
Android.StandIn.Device.Launch(launcher, Console.In);
