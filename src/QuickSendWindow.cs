/*
 * Shows the compose control in a borderless, transparent, topmost 420×420 window, treated as a
 * circle of radius 210 centred at (210,210), with its own draft file. Toggle centres it on the
 * cursor within the work area, reloads the draft and starts a 200 ms idle timer; Dismiss saves,
 * stops the timer and hides. It dismisses on Escape, on a click outside the circle, on
 * deactivation unless the control is editing, or once the cursor has stayed outside for 12.5 s.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace Relay.Windows;
/// <summary>
/// outsideSince records when the cursor was last inside the circle or a key was pressed.
/// </summary>
public sealed class QuickSendWindow:Window{private readonly QuickSendControl composer=new(){DraftFile="quick-draft.json"};private readonly DispatcherTimer idle=new(){Interval=TimeSpan.FromMilliseconds(200)};private DateTime outsideSince=DateTime.UtcNow;public event Action? InboxRequested;
[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool GetCursorPos(out NativePoint point);
private struct NativePoint{public int X;public int Y;}
/// <summary>
/// Idle example: after 11.25 s outside, opacity is 1 − 1.25/2.5 = 0.5, and at 12.5 s the window
/// dismisses. Clicks outside the circle are marked handled so they do not reach the control.
/// </summary>
public QuickSendWindow(){Width=Height=420;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;AllowsTransparency=true;Background=Brushes.Transparent;Topmost=true;ShowInTaskbar=false;Content=composer;composer.Sent+=Dismiss;composer.InboxRequested+=()=>{Dismiss();InboxRequested?.Invoke();};Deactivated+=(_,_)=>{if(!composer.IsEditing)Dismiss();};PreviewKeyDown+=(_,e)=>{outsideSince=DateTime.UtcNow;Opacity=1;if(e.Key==Key.Escape){e.Handled=true;Dismiss();}};PreviewMouseDown+=(_,e)=>{var point=e.GetPosition(this);if(Math.Pow(point.X-210,2)+Math.Pow(point.Y-210,2)>210*210){e.Handled=true;Dismiss();}};MouseLeftButtonDown+=(_,e)=>{if(e.OriginalSource is System.Windows.Shapes.Ellipse)DragMove();};idle.Tick+=(_,_)=>{if(!IsVisible)return;GetCursorPos(out var screenPoint);var mouse=PointFromScreen(new Point(screenPoint.X,screenPoint.Y));if(Math.Pow(mouse.X-210,2)+Math.Pow(mouse.Y-210,2)<=210*210||composer.IsEditing||IsMouseCaptureWithin){outsideSince=DateTime.UtcNow;Opacity=1;return;}var elapsed=(DateTime.UtcNow-outsideSince).TotalSeconds;Opacity=elapsed<10?1:Math.Max(0,1-(elapsed-10)/2.5);if(elapsed>=12.5)Dismiss();};}
/// <summary>
/// GetCursorPos gives device pixels, which the main window's TransformFromDevice converts to
/// device-independent units. Math.Max keeps each clamp's upper bound from falling below its lower
/// bound when the work area is smaller than 420.
/// </summary>
public void Toggle(){if(IsVisible)Dismiss();else{GetCursorPos(out var mouse);var matrix=PresentationSource.FromVisual(Application.Current.MainWindow)?.CompositionTarget?.TransformFromDevice??Matrix.Identity;var point=matrix.Transform(new Point(mouse.X,mouse.Y));var area=SystemParameters.WorkArea;Left=Math.Clamp(point.X-210,area.Left,Math.Max(area.Left,area.Right-420));Top=Math.Clamp(point.Y-210,area.Top,Math.Max(area.Top,area.Bottom-420));Opacity=1;outsideSince=DateTime.UtcNow;composer.LoadDraft();Show();Activate();composer.FocusEditor();idle.Start();}}
/// <summary>
/// Saving before hiding keeps text typed since the last timer tick.
/// </summary>
public void Dismiss(){composer.SaveDraft();idle.Stop();Hide();}}
