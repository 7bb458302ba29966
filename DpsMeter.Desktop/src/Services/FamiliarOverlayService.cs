/*
 * Keeps a familiar-tracker overlay window in step with the session. The constructor subscribes
 * Refresh to Session.Changed, and Refresh reads a snapshot from the injected source, or from the
 * session's FamiliarTarget by default. It hides the window when there is no snapshot and creates
 * the window lazily otherwise. Dispose unsubscribes and closes it.
 */
using System;
using DpsMeter.Core.Models;
using DpsMeter.Desktop.Views;

namespace DpsMeter.Desktop.Services;

internal sealed class FamiliarOverlayService:IDisposable
{
 readonly AppCoordinator app;
 readonly Func<FamiliarTargetSnapshot?> source;
 bool disposed;
 bool positioning;
 internal FamiliarTrackerWindow? View{get;private set;}
 internal FamiliarOverlayService(AppCoordinator app,Func<FamiliarTargetSnapshot?>? source=null)
 {
  this.app=app;this.source=source??(()=>app.Session.FamiliarTarget);
  app.Session.Changed+=Refresh;
 }
 internal void Refresh()
 {
  if(disposed||app.IsExiting)return;
  // The snapshot is forced to null while the tracker setting is off or while positioning is
  // active, so the overlay hides in those states.
  var snapshot=app.Session.Settings.FamiliarTrackerEnabled&&!positioning?source():null;
  if(snapshot is null){View?.Hide();return;}
  if(View is null)
  {
   View=new FamiliarTrackerWindow(app,false);
   // Clearing View on close makes the next Refresh build a new window rather than use the closed
   // one.
   View.Closed+=(_,_)=>View=null;
   app.TrackWindow(View,"Familiars");
  }
  View.Update(snapshot);
  if(!View.IsVisible){app.TrackWindow(View,"Familiars");View.Show();}
  View.KeepAboveMeter();
 }
 internal void BeginPositioning(){positioning=true;Refresh();}
 internal void EndPositioning(){positioning=false;Refresh();}
 public void Dispose(){if(disposed)return;disposed=true;app.Session.Changed-=Refresh;View?.Close();View=null;}
}
