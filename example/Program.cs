// Does a COM host's part: subscribes the four events of Discentis and prints them, logs in with
// the user and password from the command line, then has the seats named after them speak.
using System;
using System.Linq;
using System.Threading;
using Bosch.Dcnm.Interfaces.Api;
using BoschCom;

if (args.Length < 2)
{
    Console.WriteLine("usage: dotnet run --project example -- USER PASSWORD [SEAT ...]");
    return 2;
}
var answered = new SemaphoreSlim(0);
var failed = false;
var discentis = new Discentis();
discentis.ErrorEvent += (phase, msg) => { Console.WriteLine($"ErrorEvent {phase} {msg}"); failed = true; answered.Release(); };
discentis.SuccessEvent += phase => { Console.WriteLine($"SuccessEvent {phase}"); if (phase == 3) answered.Release(); };
discentis.MicrophoneEvent += msg => { Console.WriteLine($"MicrophoneEvent {msg}"); answered.Release(); };
discentis.InfoEvent += msg => Console.WriteLine($"InfoEvent {msg}");

// The stand-in of the conference system's API has no account until one is added.
((BaseApi)MainWindowsApi.Base).AddAccount("operator", "secret");
discentis.Start(args[0], args[1]);
if (!answered.Wait(10000) || failed) return 1;
_ = MainWindowsApi.ControlSpeaker.SetSpeakers(args.Skip(2).ToArray());
if (!answered.Wait(10000)) return 1;
discentis.Stop();
discentis.CloseApi();
return 0;
