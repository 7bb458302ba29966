/*
 * Shows a small borderless popup that stays on top and out of the taskbar. It either asks whether
 * to install an update or shows a notification that closes itself after six seconds. AskAsync
 * moves onto the main dispatcher, builds the prompt and returns ShowAsync's task, which ends true
 * only when the accept button is clicked. Deferring, cancelling, the timer and any other close all
 * give false. The shared answer source is settled by Complete or, as a fallback, by the Closed
 * handler, which also releases the listener, the timer and the token registration. Placement
 * reruns on load, on size change and on work-area change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Presentation;
using DpsMeter.Desktop.Services;

namespace DpsMeter.Desktop.Views;

public sealed class UpdatePromptWindow : UtilityWindow
{
    /// <summary>
    /// Asynchronous continuations keep code that awaits the answer from running inline inside the
    /// click or Closed handler that sets it.
    /// </summary>
    readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// closed stops placement once the window has gone. positioning blocks re-entry, because
    /// setting Width, Left or Top inside PlaceBottomRight can raise SizeChanged again.
    /// </summary>
    CancellationTokenRegistration cancellation; DispatcherTimer? dismissTimer; bool closed; bool positioning;
    readonly AppCoordinator? coordinator;
    internal bool IsPositioning => positioning;
    public UpdatePromptWindow(Brush surface, bool waitForCombat = false) : this(surface, waitForCombat, null, null) { }
    /// <summary>
    /// A non-null notification switches to notification mode: no defer button, no combat notice,
    /// and the single button reads "Fermer" and answers false.
    /// </summary>
    UpdatePromptWindow(Brush surface, bool waitForCombat, string? notification, AppCoordinator? coordinator)
    {
        this.coordinator = coordinator;
        ArgumentNullException.ThrowIfNull(surface);
        var isNotification = notification is not null;
        Title = "Mise à jour · Vae Meter"; Width = 320; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Keeps 16 units free on each side of the work area, and never goes below 1 even on a tiny
        // work area.
        MaxWidth = Math.Max(1, SystemParameters.WorkArea.Width - 32);
        MaxHeight = Math.Max(1, SystemParameters.WorkArea.Height - 32);
        ShowInTaskbar=false; Topmost=true; WindowActivationPolicy.Attach(this, false);
        AutomationProperties.SetAutomationId(this, isNotification ? "UpdateNotificationWindow" : "UpdatePromptWindow");
        var content = new StackPanel { Margin=new Thickness(14,11,14,13) };
        content.Children.Add(new TextBlock { Text=isNotification ? "Mise à jour de Vae Meter" : "Une mise à jour est disponible", FontSize=14.5, Foreground=(Brush)FindResource("Gold"), TextWrapping=TextWrapping.Wrap });
        var text = new TextBlock { Text=notification ?? "Voulez-vous la télécharger et l’installer ?", Margin=new Thickness(0,6,0,10), FontSize=11, Foreground=(Brush)FindResource("Text"), TextWrapping=TextWrapping.Wrap };
        AutomationProperties.SetAutomationId(text, "UpdatePromptMessage"); content.Children.Add(text);
        if (!isNotification && waitForCombat)
        {
            var notice=new TextBlock{ Text="L’installation attendra la fin du combat.", FontSize=10, Foreground=(Brush)FindResource("Muted"), Margin=new Thickness(0,0,0,11), TextWrapping=TextWrapping.Wrap };
            AutomationProperties.SetAutomationId(notice,"UpdateCombatNotice"); content.Children.Add(notice);
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right};
        if(!isNotification){var defer=new Button{Content="Plus tard",Foreground=(Brush)FindResource("UtilityAccent"),Background=new SolidColorBrush(Color.FromRgb(34,51,64)),Padding=new Thickness(12,6,12,6),Margin=new Thickness(0,0,8,0)};AutomationProperties.SetAutomationId(defer,"UpdateDeferButton");defer.Click+=(_,_)=>Complete(false);buttons.Children.Add(defer);}
        // The accept button completes with !isNotification, so it answers true for an update
        // prompt and false for a notification.
        var accept=new Button{Content=isNotification?"Fermer":"Mettre à jour",Foreground=(Brush)FindResource("Gold"),Background=new SolidColorBrush(Color.FromRgb(80,69,47)),Padding=new Thickness(14,6,14,6)};AutomationProperties.SetAutomationId(accept,isNotification?"UpdateNotificationCloseButton":"UpdateAcceptButton");accept.Click+=(_,_)=>Complete(!isNotification);buttons.Children.Add(accept); content.Children.Add(buttons);
        // The work-area listener is attached only on Loaded, matching its removal in Closed. A
        // SizeChanged before load is ignored because Loaded places the window anyway.
        Content=new Border{Background=surface,Child=content}; Loaded+=(_,_)=>{SystemParameters.StaticPropertyChanged += WorkAreaChanged; PlaceBottomRight();}; SizeChanged+=(_,_)=>{if(IsLoaded)PlaceBottomRight();};
        // TrySetResult(false) does nothing when a button has already answered, so closing by any
        // other path reports a decline.
        Closed+=(_,_)=>{closed=true;SystemParameters.StaticPropertyChanged -= WorkAreaChanged;dismissTimer?.Stop();cancellation.Dispose();answer.TrySetResult(false);};
        coordinator?.TrackWindow(this,"Update");
    }
    internal static Point ResolveBottomRight(Rect workArea, Size popupSize)
    {
        // Example: work area 0,0 to 1920x1040 and popup 320x150 give x = 1920-320-16 = 1584 and y
        // = 1040-150-16 = 874. The size is first capped to the area, and the Math.Max upper bound
        // keeps the clamp range valid when the popup fills it.
        double width=Math.Min(popupSize.Width,workArea.Width),height=Math.Min(popupSize.Height,workArea.Height),x=Math.Clamp(workArea.Right-width-16,workArea.Left,Math.Max(workArea.Left,workArea.Right-width)),y=Math.Clamp(workArea.Bottom-height-16,workArea.Top,Math.Max(workArea.Top,workArea.Bottom-height));return new(x,y);
    }
    void PlaceBottomRight()
    {
        if (closed || positioning) return;
        positioning = true;
        // A saved "Update" position with both Left and Top goes through
        // OverlayWindowPlacement.Resolve. Otherwise the popup sits at the bottom-right. The width
        // is reset to at most 320 first.
        try { var work=SystemParameters.WorkArea;MaxWidth=Math.Max(1,work.Width-32);MaxHeight=Math.Max(1,work.Height-32);Width=Math.Min(320,MaxWidth); var size=new Size(Math.Min(ActualWidth,MaxWidth),Math.Min(ActualHeight,MaxHeight)); var preferences=coordinator?.Session.Settings.WindowPreferences.GetValueOrDefault("Update"); var preferred=preferences is { Left: { } left,Top: { } top}?OverlayWindowPlacement.Resolve(OverlayWindowPlacement.Desktop,size,left,top):ResolveBottomRight(work,size); Left=preferred.X;Top=preferred.Y; }
        finally { positioning = false; }
    }
    internal void RefreshPlacement() => PlaceBottomRight();
    void WorkAreaChanged(object? sender, PropertyChangedEventArgs change)
    {
        // StaticPropertyChanged fires for every system parameter, so only WorkArea changes are
        // acted on.
        if (change.PropertyName != nameof(SystemParameters.WorkArea) || closed || Dispatcher.HasShutdownStarted) return;
        // The event can arrive off the UI thread, so placement is sent to this window's dispatcher
        // when needed.
        if (Dispatcher.CheckAccess()) PlaceBottomRight();
        else Dispatcher.BeginInvoke(PlaceBottomRight);
    }
    public static async Task<bool> AskAsync(AppCoordinator app, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(app);
        // Answers false without showing anything when the token is already cancelled, the app is
        // exiting or the dispatcher is shutting down.
        if (token.IsCancellationRequested || app.Main.Dispatcher.HasShutdownStarted || app.IsExiting) return false;
        if (!app.Main.Dispatcher.CheckAccess())
            return await (await app.Main.Dispatcher.InvokeAsync(() => AskAsync(app, token))).ConfigureAwait(false);
        // The combat notice appears when the session snapshot is active. The surface brush is
        // built from a settings copy with Opacity 1.
        var window=new UpdatePromptWindow(app.SurfaceBrush(app.Session.Settings with{Opacity=1}), app.Session.Snapshot.IsActive, null, app); return await window.ShowAsync(token);
    }
    public Task<bool> ShowAsync(CancellationToken token = default)
    {
        // Repeated calls return the same task instead of showing the window again. An
        // already-cancelled token answers false without showing.
        Dispatcher.VerifyAccess(); if (answer.Task.IsCompleted || IsVisible) return answer.Task; if (token.IsCancellationRequested) { answer.TrySetResult(false); return answer.Task; }
        // The cancellation callback may run on any thread. It answers false directly during
        // dispatcher shutdown, otherwise it sends Complete(false) to the dispatcher.
        cancellation = token.Register(() => { if (Dispatcher.HasShutdownStarted) answer.TrySetResult(false); else Dispatcher.BeginInvoke(() => { if(!answer.Task.IsCompleted) Complete(false); });}); Show(); return answer.Task;
    }
    public static void Notify(AppCoordinator app, string message)
    {
        ArgumentNullException.ThrowIfNull(app);ArgumentException.ThrowIfNullOrWhiteSpace(message);
        if(app.Main.Dispatcher.HasShutdownStarted||app.IsExiting)return;
        if(!app.Main.Dispatcher.CheckAccess()){app.Main.Dispatcher.BeginInvoke(()=>Notify(app,message));return;}
        // The notification's result is never read. The six-second timer closes it through
        // Complete(false), and Closed stops the timer.
        var window=new UpdatePromptWindow(app.SurfaceBrush(app.Session.Settings with{Opacity=1}),false,message,app);window.dismissTimer=new(){Interval=TimeSpan.FromSeconds(6)};window.dismissTimer.Tick+=(_,_)=>window.Complete(false);window.Show();window.dismissTimer.Start();
    }
    /// <summary>
    /// Uses notification mode, so the preview has only a close button and no dismiss timer.
    /// </summary>
    internal static UpdatePromptWindow CreatePlacementPreview(AppCoordinator app) => new(
        app.SurfaceBrush(app.Session.Settings with { Opacity = 1 }), waitForCombat: false,
        notification: "Déplacez cet aperçu par son titre. Enregistrer conservera sa position.",
        coordinator: app);
    /// <summary>
    /// Setting the result before Close lets the chosen value win over the false the Closed handler
    /// tries to set.
    /// </summary>
    void Complete(bool accepted) { answer.TrySetResult(accepted); Close(); }
}
