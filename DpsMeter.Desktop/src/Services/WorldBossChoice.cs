/*
 * Bindable row models that raise PropertyChanged for the UI. WorldBossChoice notifies only when
 * Selected or Name actually changes. ReminderRow.Update replaces every field and then raises a
 * single notification.
 */
using System.ComponentModel;

namespace DpsMeter.Desktop.Services;

public sealed class WorldBossChoice(string key,string name,bool selected):INotifyPropertyChanged
{
 bool selected=selected;
 public string Key{get;}=key;
 public string Name{get;private set;}=name;
 /// <summary>
 /// The equality check skips the event when the value is unchanged, so re-setting the same value
 /// does not notify bindings.
 /// </summary>
 public bool Selected{get=>selected;set{if(selected==value)return;selected=value;PropertyChanged?.Invoke(this,new(nameof(Selected)));}}
 public event PropertyChangedEventHandler? PropertyChanged;
 internal void UpdateName(string value){if(Name==value)return;Name=value;PropertyChanged?.Invoke(this,new(nameof(Name)));}
}

public sealed class ReminderRow(string id,string name,string startsText,string remainingText,string source):INotifyPropertyChanged
{
 public string Id{get;}=id;
 public string Name{get;private set;}=name;
 public string StartsText{get;private set;}=startsText;
 public string RemainingText{get;private set;}=remainingText;
 public string Source{get;private set;}=source;
 /// <summary>
 /// The label is computed from Source by an ordinal prefix check. "Prévisionnel 2" gives the
 /// forecast label, while "prévisionnel" (lowercase) or any other text gives the game-received
 /// label.
 /// </summary>
 public string SourceText=>Source.StartsWith("Prévisionnel",System.StringComparison.Ordinal)?"Prévisionnel · calendrier Global":"Horaire reçu du jeu";
 public event PropertyChangedEventHandler? PropertyChanged;
 public void Update(string name,string startsText,string remainingText,string source)
 { Name=name;StartsText=startsText;RemainingText=remainingText;Source=source;PropertyChanged?.Invoke(this,new(null)); }
}
