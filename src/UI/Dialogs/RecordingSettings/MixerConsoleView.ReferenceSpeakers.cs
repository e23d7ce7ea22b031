/*
 * Rebuilds the reference-speaker menu from a freshly refreshed endpoint list, keeping the current
 * choice and adding disabled notes when refreshing fails or no speaker has channels.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using ZalreLia.Audio.Mixer;
namespace ZalreLia.UI.Dialogs.RecordingSettings;
internal sealed partial class MixerConsoleView : Grid
{
 /// <summary>
 /// The selected id is read before refreshing because replacing ItemsSource can drop the selection.
 /// synchronizingRecognition is set during the swap and restored to its prior value in finally. On
 /// a COM or invalid-operation failure, the previous list stays in use.
 /// </summary>
 private void PopulateReferenceSpeakers(System.Windows.Controls.ContextMenu menu)
 { menu.Items.Clear(); var selected=(reference.SelectedItem as MixerEndpoint)?.Id; if(refreshEndpoints is not null) try { renders=refreshEndpoints().Item2; var wasSynchronizing=synchronizingRecognition; synchronizingRecognition=true; try { reference.ItemsSource=WithMissing(renders,selected); reference.SelectedItem=((System.Collections.Generic.IEnumerable<MixerEndpoint>)reference.ItemsSource).FirstOrDefault(value=>value.Id==selected); } finally { synchronizingRecognition=wasSynchronizing; } } catch(Exception ex) when(ex is System.Runtime.InteropServices.COMException or InvalidOperationException){menu.Items.Add(new System.Windows.Controls.MenuItem{Header="スピーカー一覧を更新できませんでした",IsEnabled=false});}
   // The no-speaker check uses renders, so the zero-channel placeholder for a missing selection
   // never counts as usable.
   foreach(var endpoint in (System.Collections.Generic.IEnumerable<MixerEndpoint>)reference.ItemsSource){var item=new System.Windows.Controls.MenuItem{Header=endpoint.Name,IsCheckable=true,IsChecked=endpoint.Id==selected,IsEnabled=endpoint.Channels>0,ToolTip=endpoint.Name};item.Click+=delegate{if(endpoint.Channels>0)reference.SelectedItem=endpoint;};menu.Items.Add(item);} if(!renders.Any(endpoint=>endpoint.Channels>0))menu.Items.Add(new System.Windows.Controls.MenuItem{Header="利用可能なスピーカーがありません",IsEnabled=false}); }
 /// <summary>
 /// With available [A, B] and id C, this returns [A, B, placeholder C] with zero channels. An empty
 /// id returns an unchanged copy.
 /// </summary>
 private static List<MixerEndpoint> WithMissing(IEnumerable<MixerEndpoint> available,string id){var values=available.ToList();if(!string.IsNullOrEmpty(id)&&values.All(x=>x.Id!=id))values.Add(new MixerEndpoint{Id=id,Name="未接続の選択済みデバイス",Channels=0});return values;}
}
