/*
 * Provides a compose panel that keeps a text-and-image draft on disk, sends it through RelayStore,
 * and lays out activity buttons on an arc of a circle. Edits restart a 400 ms timer whose tick
 * writes the draft; pasting, picking an image and sending also save it directly, and unloading
 * flushes it. Change events from RelayStore and RelayActivityStore.Shared re-run Render, queued
 * onto the UI thread when raised from another thread. IsEditing is true while a file dialog or the
 * activity editor is open, so a hosting window can avoid closing under them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace Relay.Windows;
public partial class QuickSendControl:UserControl{private byte[]? attachedImage;public event Action? InboxRequested,Sent;public bool IsEditing{get;private set;}private string DraftPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Relay Public",DraftFile);private readonly DispatcherTimer draftTimer=new(){Interval=TimeSpan.FromMilliseconds(400)};private bool expanded,loading;public string DraftFile{get;set;}="app-draft.json";public QuickSendControl(){InitializeComponent();draftTimer.Tick+=(_,_)=>{draftTimer.Stop();SaveDraft();};Loaded+=(_,_)=>{LoadDraft();Render();};RelayStore.Changed+=StoreChanged;RelayActivityStore.Shared.Changed+=StoreChanged;Unloaded+=(_,_)=>{draftTimer.Stop();SaveDraft();};AddUtilityMenu(WeatherButton,"Weather","weather");AddUtilityMenu(RobloxButton,"Roblox mouse fix","roblox");}
/// <summary>
/// Store events may fire off the UI thread; BeginInvoke queues Render there without blocking the
/// raising thread.
/// </summary>
private void StoreChanged(){if(Dispatcher.CheckAccess()){Render();return;}Dispatcher.BeginInvoke(Render);}
/// <summary>
/// Setting MessageInput.Text raises TextChanged, so the loading flag keeps that from restarting the
/// timer or saving mid-load. A missing file leaves the current text and image as they are.
/// SaveDraft writes a .tmp sibling first and only then moves it over the real file, so the draft
/// file is replaced only after a complete write. Failures in either method go to ErrorText rather
/// than propagating.
/// </summary>
public void FocusEditor(){MessageInput.Focus();Keyboard.Focus(MessageInput);}public void LoadDraft(){loading=true;try{if(File.Exists(DraftPath)){var draft=JsonSerializer.Deserialize<Draft>(File.ReadAllText(DraftPath));MessageInput.Text=draft?.Text??"";attachedImage=draft?.Image;UpdateImageLabel();}}catch(Exception error){ErrorText.Text="Draft could not load: "+error.Message;}finally{loading=false;}}public void SaveDraft(){if(loading)return;try{Directory.CreateDirectory(Path.GetDirectoryName(DraftPath)!);var temp=DraftPath+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(new Draft{Text=MessageInput.Text,Image=attachedImage}));File.Move(temp,DraftPath,true);}catch(Exception error){ErrorText.Text="Draft could not save: "+error.Message;}}
/// <summary>
/// Debounce: each change stops and restarts the timer, so the draft is saved 400 ms after the last
/// keystroke rather than on every key.
/// </summary>
private void Draft_Changed(object sender,TextChangedEventArgs e){if(loading)return;draftTimer.Stop();draftTimer.Start();}
/// <summary>
/// Integer division truncates, so a 1,500-byte image shows "1 KB" and anything under 1024 bytes
/// shows "0 KB".
/// </summary>
void UpdateImageLabel()=>ImageLabel.Text=attachedImage==null?"Ctrl+V paste · Enter send · Shift+Enter line break":$"Image attached · {attachedImage.Length/1024:N0} KB";
/// <summary>
/// When the clipboard holds both an image and text, both are taken, and the text replaces the whole
/// message rather than being inserted at the caret. The image is re-encoded to PNG bytes before
/// being stored.
/// </summary>
void Paste_Click(object sender,RoutedEventArgs e){try{if(Clipboard.ContainsImage()){var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(Clipboard.GetImage()));using var stream=new MemoryStream();encoder.Save(stream);attachedImage=stream.ToArray();}if(Clipboard.ContainsText())MessageInput.Text=Clipboard.GetText();UpdateImageLabel();SaveDraft();FocusEditor();}catch(Exception error){ErrorText.Text=error.Message;}}
/// <summary>
/// IsEditing stays true across the modal dialog so the host does not treat the focus loss as
/// leaving; finally resets it even if decoding the chosen file throws.
/// </summary>
void Image_Click(object sender,RoutedEventArgs e){IsEditing=true;try{var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp"};if(dialog.ShowDialog(Window.GetWindow(this))==true){var image=new BitmapImage(new Uri(dialog.FileName));var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(image));using var stream=new MemoryStream();encoder.Save(stream);attachedImage=stream.ToArray();UpdateImageLabel();SaveDraft();}}catch(Exception error){ErrorText.Text=error.Message;}finally{IsEditing=false;}}
/// <summary>
/// Empty text with no image still raises Sent, letting the host dismiss without storing anything.
/// If RelayStore.Add throws, the text and image are kept.
/// </summary>
void Send_Click(object sender,RoutedEventArgs e){if(string.IsNullOrWhiteSpace(MessageInput.Text)&&attachedImage==null){Sent?.Invoke();return;}try{RelayStore.Add(MessageInput.Text,attachedImage);MessageInput.Clear();attachedImage=null;UpdateImageLabel();SaveDraft();ErrorText.Text="";Sent?.Invoke();}catch(Exception error){ErrorText.Text=error.Message;}}
/// <summary>
/// Enter alone or with Ctrl sends; with Shift or Alt held, the key passes through so the box
/// inserts a line break.
/// </summary>
void Message_KeyDown(object sender,KeyEventArgs e){if(e.Key==Key.Enter&&(Keyboard.Modifiers&(ModifierKeys.Alt|ModifierKeys.Shift))==ModifierKeys.None){e.Handled=true;Send_Click(sender,e);}}
void Inbox_Click(object sender,RoutedEventArgs e)=>InboxRequested?.Invoke();
/// <summary>
/// The toggle is applied before syncing, so a failed sync keeps the new setting and only reports
/// the error; Render runs either way to refresh the button.
/// </summary>
async void Server_Click(object sender,RoutedEventArgs e){RelayStore.ToggleSync();try{await RelayStore.SyncAsync();ErrorText.Text="";}catch(Exception error){ErrorText.Text="Server setting pending: "+error.Message;}Render();}
void Weather_Click(object sender,RoutedEventArgs e)=>RunUtility("Weather","weather");
void Roblox_Click(object sender,RoutedEventArgs e)=>RunUtility("Roblox mouse fix","roblox");
/// <summary>
/// Runs the first activity bound to this utility key; if none exists, a new one opens in the editor
/// instead.
/// </summary>
void RunUtility(string name,string key){var found=RelayActivityStore.Shared.Items.FirstOrDefault(a=>a.Utility==key);if(found==null)EditActivity(new RelayActivity{Name=name,Utility=key});else RunActivity(found);}
private void AddUtilityMenu(Button button,string name,string key){var menu=new ContextMenu();var item=new MenuItem{Header="Configure "+name};item.Click+=(_,_)=>EditActivity(RelayActivityStore.Shared.Items.FirstOrDefault(d=>d.Utility==key)??new RelayActivity{Name=name,Utility=key});menu.Items.Add(item);button.ContextMenu=menu;}
/// <summary>
/// An activity with no Start value opens in the editor instead of running.
/// </summary>
async void RunActivity(RelayActivity activity){if(string.IsNullOrWhiteSpace(activity.Start)){EditActivity(activity);return;}try{await RelayActivityStore.Shared.Run(activity);ErrorText.Text="";}catch(Exception error){ErrorText.Text=activity.Name+": "+error.Message;}}
/// <summary>
/// Only activities without a Utility key go on the ring, capped at 7. When expanded, the toggle
/// takes slot 0, activities take slots 1 to n, and an add button takes slot n+1 if n is below 7.
/// When collapsed, only the toggle shows, at a fixed position (60, 330).
/// </summary>
private void Render(){ServerButton.Background=RelayStore.SyncEnabled?new SolidColorBrush(Color.FromArgb(25,255,255,255)):Brushes.Red;ServerLabel.Text=RelayStore.SyncEnabled?"Server On":"Server Off";ServerButton.ToolTip=RelayStore.SyncControlPending?"Shared setting pending":ServerLabel.Text;ActivityLayer.Children.Clear();var activities=RelayActivityStore.Shared.Items.Where(a=>string.IsNullOrEmpty(a.Utility)).Take(7).ToList();if(expanded)for(var index=0;index<activities.Count;index++){var activity=activities[index];var button=ActivityButton(activity.Name,activity.Symbol,RelayActivityStore.Shared.Active.Contains(activity.Id),()=>RunActivity(activity));var menu=new ContextMenu();var edit=new MenuItem{Header="Edit "+activity.Name};edit.Click+=(_,_)=>EditActivity(activity);menu.Items.Add(edit);button.ContextMenu=menu;Place(button,index+1);}if(expanded&&activities.Count<7)Place(ActivityButton("Add activity","+",false,()=>EditActivity(new RelayActivity())),activities.Count+1);var toggle=ActivityButton(expanded?"Collapse activities":"Expand activities",expanded?"−":"+",expanded,()=>{expanded=!expanded;Render();});if(expanded)Place(toggle,0);else{Canvas.SetLeft(toggle,60);Canvas.SetTop(toggle,330);ActivityLayer.Children.Add(toggle);}}
private Button ActivityButton(string name,string symbol,bool active,Action action){var button=new Button{Content=symbol,Width=30,Height=30,FontSize=14,Style=(Style)FindResource("Orb"),ToolTip=name,Background=active?Brushes.DodgerBlue:new SolidColorBrush(Color.FromArgb(32,255,255,255))};System.Windows.Automation.AutomationProperties.SetName(button,name);button.Click+=(_,_)=>action();return button;}
/// <summary>
/// The angle is 145 − 10.5·index degrees on a radius-190 circle centred at (195,195), with canvas y
/// growing downward. Index 0 gives 145°, so left ≈ 195 − 155.6 = 39.4 and top ≈ 195 + 109 = 304.
/// </summary>
private void Place(Button button,int index){var radians=(145-index*10.5)*Math.PI/180;Canvas.SetLeft(button,195+Math.Cos(radians)*190);Canvas.SetTop(button,195+Math.Sin(radians)*190);ActivityLayer.Children.Add(button);}
/// <summary>
/// Render in finally shows any change made by the editor, even if Edit throws. Draft is the JSON
/// shape of the saved file.
/// </summary>
private void EditActivity(RelayActivity activity){IsEditing=true;try{RelayActivityStore.Shared.Edit(Window.GetWindow(this),activity);}finally{IsEditing=false;Render();}}private sealed class Draft{public string Text{get;set;}="";public byte[]? Image{get;set;}}}
