using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Text.Json;
using DpsMeter.Core.Models;
using DpsMeter.Core.Storage;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;
using DpsMeter.Desktop.Services.Updates;
using DpsMeter.Desktop.Views;

namespace DpsMeter.Desktop;
public partial class App:Application
{
 readonly bool suppressStartup;
 AppCoordinator? coordinator;
 SingleInstanceService? singleInstance;
 AppUpdateService? updates;
 string[] launchArguments=[];
 string launchWorkingDirectory="";
 ProcessStartInfo? pendingRestart;
 NpcapInstallationState npcapState=NpcapInstallationState.Unavailable;
 bool npcapSetupCompleted;
 readonly CancellationTokenSource npcapSetupLifetime=new();
 NpcapInstaller? npcapInstaller;
 public App(){}
 internal App(bool suppressStartup)=>this.suppressStartup=suppressStartup;
 protected override async void OnStartup(StartupEventArgs e)
 {
  base.OnStartup(e);
  if(suppressStartup)return;
  launchArguments=e.Args.ToArray();
  launchWorkingDirectory=Environment.CurrentDirectory;
  CultureInfo.CurrentCulture=CultureInfo.GetCultureInfo("fr-FR");CultureInfo.CurrentUICulture=CultureInfo.CurrentCulture;
  var packagePath=Value(e.Args,"--verify-package");
  // Package verification exits before the data folder, the single-instance guard or settings are
  // touched. A failure writes the exception text to the requested path and exits with code 1.
  if(packagePath is not null){try{await PackageVerification.WriteAsync(packagePath);Shutdown();}catch(Exception ex){await File.WriteAllTextAsync(Path.GetFullPath(packagePath),ex.ToString());Shutdown(1);}return;}
  var dataRoot=Value(e.Args,"--data-dir")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DpsMeter");
  // Logging failures are swallowed so the message box still appears. Marking the error handled
  // keeps the app running.
  DispatcherUnhandledException+=(_,error)=>{try{Directory.CreateDirectory(dataRoot);File.AppendAllText(Path.Combine(dataRoot,"desktop-errors.log"),DateTimeOffset.Now+" "+error.Exception+Environment.NewLine);}catch{}MessageBox.Show("Vae Meter a rencontré une erreur : "+error.Exception.Message,"Vae Meter",MessageBoxButton.OK,MessageBoxImage.Error);error.Handled=true;};
  try
  {
   // The activation callback may arrive off the UI thread. It is marshalled to the dispatcher and
   // dropped during shutdown or exit.
   singleInstance=new SingleInstanceService(dataRoot,()=>{if(!Dispatcher.HasShutdownStarted)Dispatcher.BeginInvoke(()=>{if(coordinator is not null&&!coordinator.IsExiting)coordinator.Restore();});});
   if(!singleInstance.IsPrimary){Shutdown();return;}
   var repository=new JsonRepository(dataRoot);var settings=await repository.LoadSettingsAsync();
   var capturePort=Value(e.Args,"--port");
   if(capturePort is not null){
    // Accepts 0 to 65535 inclusive. A bad value throws into the outer catch, which writes
    // startup-error.log and exits with code 1.
    if(!int.TryParse(capturePort,out var parsedPort)||parsedPort is<0 or>65535)throw new ArgumentException("Le port doit être compris entre 0 et 65535.");
    settings.CapturePort=parsedPort;
   }
   var scope=Value(e.Args,"--scope");if(scope is not null)settings.DisplayFilter=scope;
   coordinator=new AppCoordinator(new CombatSession(settings,repository,Dispatcher,new SessionBootstrapCache(dataRoot)));
   if(e.Args.Contains("--demo"))coordinator.Session.LoadDemo();
   coordinator.Show(Value(e.Args,"--screenshot")is null);
   var replay=Value(e.Args,"--replay");var combat=Value(e.Args,"--combat");
   // Opens the first listed player's details. If the replay produced no rows, nothing opens.
   if(replay is not null){await coordinator.Session.ReplayCaptureAsync(replay);var previewRow=coordinator.Main.Model.Rows.FirstOrDefault();if(previewRow is not null)coordinator.OpenPlayer(previewRow.Player.Id,coordinator.Main.Model.Metric);}
   else if(combat is not null){var loaded=await repository.ImportCombatAsync(combat);coordinator.Session.LoadSnapshot(loaded);
    var previewRow=coordinator.Main.Model.Rows.FirstOrDefault();if(previewRow is not null)coordinator.OpenPlayer(previewRow.Player.Id,coordinator.Main.Model.Metric);}
   else if(ShouldStartLiveCapture(e.Args))
   {
    UpdateCompletionNotice.ShowIfPending(dataRoot,UpdateBuild.Current,UpdateBuild.DisplayVersion,message=>UpdatePromptWindow.Notify(coordinator,message));
    npcapState=NpcapInstaller.GetInstallationState();
    // Subscribed before capture starts, so a missing driver reported later by the session still
    // surfaces the setup action.
    coordinator.Session.Changed+=RefreshNpcapSetupAction;
    if(npcapState==NpcapInstallationState.Missing){coordinator.Session.ReportStatus("Npcap requis · cliquez ici pour l’installer.");OfferNpcapSetup();}
    else {await coordinator.Session.StartCaptureAsync();}
    updates=new AppUpdateService(coordinator,dataRoot,Dispatcher);
    coordinator.CheckForUpdatesHandler=updates.CheckNowAsync;
    updates.Start();
   }
   var screenshotPath=Value(e.Args,"--screenshot");
   if(screenshotPath is not null){
    if(e.Args.Contains("--screenshot-settings"))coordinator.OpenSettings();
    if(e.Args.Contains("--screenshot-history"))coordinator.OpenHistory();
    if(e.Args.Contains("--screenshot-reminders"))coordinator.OpenReminders();
    // Waiting for ApplicationIdle lets queued layout and render work run before the capture.
    await Dispatcher.InvokeAsync(static()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    await Task.Delay(350);ScreenshotService.Save(coordinator,screenshotPath);
    if(e.Args.Contains("--screenshot-settings")&&coordinator.SettingsView is not null)ScreenshotService.SaveUtility(coordinator.SettingsView,screenshotPath,"-settings");
    if(e.Args.Contains("--screenshot-history")&&coordinator.HistoryView is not null)ScreenshotService.SaveUtility(coordinator.HistoryView,screenshotPath,"-history");
    if(e.Args.Contains("--screenshot-reminders")&&coordinator.Companion.View is not null)ScreenshotService.SaveUtility(coordinator.Companion.View,screenshotPath,"-reminders");
    if(!e.Args.Contains("--keep-open")){coordinator.Dispose();Shutdown();}
   }
  }
  catch(Exception ex){Directory.CreateDirectory(dataRoot);await File.WriteAllTextAsync(Path.Combine(dataRoot,"startup-error.log"),ex.ToString());MessageBox.Show(ex.Message,"Vae Meter · démarrage",MessageBoxButton.OK,MessageBoxImage.Error);Shutdown(1);}
 }
 protected override void OnExit(ExitEventArgs e)
 {
  // The setup window's token is cancelled before the installer it may be using is disposed.
  npcapSetupLifetime.Cancel();npcapSetupLifetime.Dispose();npcapInstaller?.Dispose();
  if(coordinator is not null)coordinator.Session.Changed-=RefreshNpcapSetupAction;
  updates?.Dispose();
  singleInstance?.Dispose();base.OnExit(e);
  // Runs only after every service above is disposed, including the single-instance guard. If the
  // relaunch cannot start, the user is told to reopen the app by hand.
  if(pendingRestart is not null)try{Process.Start(pendingRestart);}catch(Exception){MessageBox.Show("Npcap est installé. Ouvrez Vae Meter à nouveau pour reprendre les combats.","Vae Meter",MessageBoxButton.OK,MessageBoxImage.Information);}
 }
 void RefreshNpcapSetupAction()
 {
  if(coordinator is null)return;
  // The setup action stays offered until an install succeeds, whether the driver was missing at
  // startup or reported missing by the session.
  var needsSetup=!npcapSetupCompleted&&(npcapState==NpcapInstallationState.Missing||coordinator.Session.NpcapMissing);
  coordinator.Main.ConfigureNpcapSetupAction(needsSetup?OfferNpcapSetup:null);
 }
 void OfferNpcapSetup()
 {
  if(coordinator is null||coordinator.IsExiting)return;
  // The state is re-read on each click because the driver may have been installed since startup.
  npcapState=NpcapInstaller.GetInstallationState();
  if(npcapState==NpcapInstallationState.Available){npcapSetupCompleted=true;coordinator.Session.ReportStatus("Npcap est installé. Relancez le compteur pour lire les combats.");}
  else if(npcapState==NpcapInstallationState.Missing)NpcapSetupWindow.ShowIfMissingAsync(coordinator,npcapState,InstallNpcapAsync,RequestRestartAsync,npcapSetupLifetime.Token);
  RefreshNpcapSetupAction();
 }
 async Task<NpcapInstallResult> InstallNpcapAsync(CancellationToken token)
 {
  npcapInstaller??=new NpcapInstaller();
  var result=await npcapInstaller.InstallAsync(token);
  if(result.Status is NpcapInstallStatus.Installed or NpcapInstallStatus.RestartRequired)
  {
   npcapSetupCompleted=true;
   coordinator?.Session.ReportStatus(result.Status==NpcapInstallStatus.RestartRequired?result.Message:"Npcap est installé. Relancez le compteur pour lire les combats.");
  }
  return result;
 }
 Task RequestRestartAsync()
 {
  // A second restart request while one is pending is ignored, so Exit runs once.
  if(coordinator is null||coordinator.IsExiting||pendingRestart is not null)return Task.CompletedTask;
  var executable=Environment.ProcessPath??throw new InvalidOperationException("Executable unavailable");
  // The relaunch reuses the arguments and working directory captured at startup, not the current
  // ones.
  pendingRestart=CreateRestartStartInfo(executable,launchArguments,launchWorkingDirectory,Assembly.GetEntryAssembly()?.Location);
  coordinator.Exit();return Task.CompletedTask;
 }
 /// <summary>
 /// Checks presence only. A mode flag without a value still disables live capture, even though
 /// Value would return null for it.
 /// </summary>
 internal static bool ShouldStartLiveCapture(string[] args)=>!args.Contains("--demo")&&!args.Contains("--verify-package")&&!args.Contains("--screenshot")&&!args.Contains("--replay")&&!args.Contains("--combat");
 internal static ProcessStartInfo CreateRestartStartInfo(string executable,IReadOnlyList<string> arguments,string workingDirectory,string? entryAssembly)
 {
  ArgumentException.ThrowIfNullOrWhiteSpace(executable);
  ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
  var start=new ProcessStartInfo(executable){UseShellExecute=false,WorkingDirectory=workingDirectory};
  // When the host is the dotnet launcher, the entry .dll must come before the user's arguments.
  // Otherwise dotnet would treat the first flag as its own.
  if(Path.GetFileNameWithoutExtension(executable).Equals("dotnet",StringComparison.OrdinalIgnoreCase))
  {
   if(string.IsNullOrWhiteSpace(entryAssembly)||!entryAssembly.EndsWith(".dll",StringComparison.OrdinalIgnoreCase))
    throw new InvalidOperationException("Development entry assembly unavailable");
   start.ArgumentList.Add(entryAssembly);
  }
  foreach(var argument in arguments)start.ArgumentList.Add(argument);
  return start;
 }
 /// <summary>
 /// Returns the token after the key. A key given last, or absent, yields null, so that option is
 /// ignored.
 /// </summary>
 static string? Value(string[] args,string key){var i=Array.IndexOf(args,key);return i>=0&&i+1<args.Length?args[i+1]:null;}
}
