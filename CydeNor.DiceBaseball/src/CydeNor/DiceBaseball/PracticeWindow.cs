/*
 * Runs a dice-baseball practice game in a WPF window, against a computer opponent or, with local
 * pitching checked, between two players at one keyboard. The constructor loads key=value text from
 * an embedded resource and builds every control around one shared Match. Pitch clicks call
 * ChoosePitch, and action clicks go through RunPaced, which runs ResolveAction between pacing
 * delays while turnBusy blocks input. Update rebuilds all status text and button states from the
 * match and turnBusy, so it runs after every change to either. Announce sends text to the live
 * feedback region and appends it to the history list.
 */
namespace CydeNor.DiceBaseball;

using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;

public sealed class PracticeWindow : Window
{
 /// <summary>
 /// Filled once from the resource; T indexes it directly, so a missing key throws
 /// KeyNotFoundException.
 /// </summary>
 readonly Dictionary<string,string>text;
 Match match;
 readonly TextBlock status,bases,feedback;
 readonly ListBox history;
 /// <summary>
 /// Update reads actions by position: 0 normal, 1 power, 2 bunt, 3 steal, 4 take, in the
 /// constructor's loop order.
 /// </summary>
 readonly List<Button>actions=new(), pitches=new();
 readonly CheckBox localPitching=new();
 readonly ComboBox format;
 readonly TextBlock phase;
 readonly Random opponent=new();
 readonly GameSounds sounds=new();
 /// <summary>
 /// Holds the cancellation source of the RunPaced call in progress; Restart and window close cancel
 /// it.
 /// </summary>
 CancellationTokenSource turnWait;
 bool turnBusy;
 bool closed;

 string T(string key)=>text[key];

 public PracticeWindow()
 {
  match=new(null,false);
  status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(8)};bases=new(){Margin=new(8)};
  feedback=new(){TextWrapping=TextWrapping.Wrap,Margin=new(8),FontWeight=FontWeights.Bold};
  history=new(){Height=260,Margin=new(8)};
  format=new(){Margin=new(8),MinWidth=220,HorizontalAlignment=HorizontalAlignment.Left};
  phase=new(){Margin=new(8),TextWrapping=TextWrapping.Wrap};
  using var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("CydeNor.DiceBaseball.Text.txt")!;
  using var reader=new StreamReader(stream);
  // Lines are split on '\n', lose a trailing '\r', and are dropped if they contain no '='. Each
  // line splits at its first '=', so "a=b=c" gives key "a" and value "b=c". A literal backslash-n
  // becomes a newline, and duplicate keys make ToDictionary throw.
  text=reader.ReadToEnd().Split('\n').Select(x=>x.TrimEnd('\r')).Where(x=>x.Contains('=')).Select(x=>x.Split('=',2)).ToDictionary(x=>x[0],x=>x[1].Replace("\\n","\n"));
  Title=T("title");Width=820;Height=740;
  var panel=new StackPanel{Margin=new(16)};
  panel.Children.Add(new TextBlock{Text=T("formatLabel")});
  format.Items.Add(T("quickFormat"));format.Items.Add(T("fullFormat"));format.SelectedIndex=0;
  AutomationProperties.SetName(format,T("formatLabel"));
  AutomationProperties.SetHelpText(format,T("formatHelp"));
  panel.Children.Add(format);
  panel.Children.Add(new TextBlock{Text=T("notice"),TextWrapping=TextWrapping.Wrap});
  panel.Children.Add(status);panel.Children.Add(bases);panel.Children.Add(feedback);
  localPitching.Content=T("localPitching");
  // Toggling local pitching discards the current game and starts a new one.
  localPitching.Checked+=(_,_)=>Restart();localPitching.Unchecked+=(_,_)=>Restart();
  panel.Children.Add(localPitching);panel.Children.Add(phase);
  var pitchButtons=new WrapPanel();
  foreach(var choice in new[]{"challenge","careful","pitchout"})
  {
   var button=new Button{Content=T(choice),ToolTip=T(choice+"Help"),Margin=new(4),Padding=new(10)};
   AutomationProperties.SetHelpText(button,T(choice+"Help"));
   // Ignored while a turn runs, after the game ends, or once a pitch is locked. When the computer
   // bats (side 1, no local pitching), its choice runs after a delay; otherwise focus moves to the
   // first batting button.
   button.Click+=async(_,_)=>{if(turnBusy||match.Finished||match.PitchReady)return;match.ChoosePitch(choice);if(localPitching.IsChecked!=true&&match.Side==1)await RunPaced(()=>ResolveAction(ComputerBat()),true);else{Update();actions[0].Focus();Announce(T("pitchLocked"),false);}};
   pitches.Add(button);pitchButtons.Children.Add(button);
  }
  panel.Children.Add(pitchButtons);
  AutomationProperties.SetLiveSetting(feedback,AutomationLiveSetting.Polite);
  var buttons=new WrapPanel();
  foreach(var key in new[]{"normal","power","bunt","steal","take","new","help","soundSettings"})
  {
   var button=new Button{Content=T(key),Margin=new(4),Padding=new(10)};
   // Help, new game and sound settings still work during a paced turn; the five play keys are
   // ignored then and after the game ends.
   button.Click+=async(_,_)=>{if(key=="help"){ShowHelp();return;}if(key=="soundSettings"){ShowSoundSettings();return;}if(key=="new"){Restart();return;}if(turnBusy||match.Finished)return;await RunPaced(()=>ResolveAction(key));};
   if(key is"normal"or"power"or"bunt"or"steal"or"take")actions.Add(button);buttons.Children.Add(button);
  }
  panel.Children.Add(buttons);panel.Children.Add(history);
  AutomationProperties.SetName(history,T("history"));
  Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){ShowHelp();e.Handled=true;}else if(e.Key==Key.F2){Announce(T("currentState"),true);e.Handled=true;}};
  // Initial focus goes to the first enabled pitch button, or to Normal when the computer is
  // pitching.
  ContentRendered+=(_,_)=>{(pitches.FirstOrDefault(x=>x.IsEnabled)??actions[0]).Focus();Announce(T("newStarted"),true);sounds.Play("umpire_play_ball");};
  // The closed flag stops RunPaced's finally block from touching controls after the window is
  // gone.
  Closed+=(_,_)=>{closed=true;turnWait?.Cancel();sounds.Dispose();};
  format.SelectionChanged+=(_,_)=>Restart();
  PreparePitch();Update();
 }

 /// <summary>
 /// Locks the computer's pitch only when it is the pitching side, which is side 0 in solo play.
 /// Pitchout is drawn only with a runner on first and second open: Next(3) can return index 2,
 /// while Next(2) picks only challenge or careful.
 /// </summary>
 void PreparePitch()
 {
  if(!match.Finished&&!match.PitchReady&&localPitching.IsChecked!=true&&match.Side==0)
   match.ChoosePitch(new[]{"challenge","careful","pitchout"}[opponent.Next(match.Bases[0]&&!match.Bases[1]?3:2)]);
 }

 /// <summary>
 /// The checks run in order, each with its own random draw. Steal is 15% with a runner on first and
 /// second open. Bunt is 10% with fewer than two outs and any runner. Take is 12% in the full
 /// format. Otherwise power is 35% and normal 65%. The steal and bunt conditions match the ones
 /// Update uses to enable those buttons.
 /// </summary>
 string ComputerBat()
 {
  if(match.Bases[0]&&!match.Bases[1]&&opponent.NextDouble()<.15)return "steal";
  if(match.Outs<2&&match.Bases.Any(x=>x)&&opponent.NextDouble()<.1)return "bunt";
  if(match.FullGame&&opponent.NextDouble()<.12)return "take";
  return opponent.NextDouble()<.35?"power":"normal";
 }

 void ResolveAction(string key)
 {
  var side=match.Side;var inning=match.Inning;
  // These snapshots are taken before Play changes the match; ToArray copies the bases so later
  // changes can be compared.
  var previousRuns=match.Runs.Sum();var previousBases=match.Bases.ToArray();
  var result=match.Play(key);
  var line=string.Format(T("matchup"),T(match.LastPitch),T(key),T(result));
  // Runs added by this play, credited to the side captured before Play: a total of 3 before and 5
  // after reports 2.
  var delayedRuns=match.Runs.Sum()-previousRuns;
  if(delayedRuns>0)line+=" "+string.Format(T("scored"),delayedRuns,T(side==0?"away":"home"));
  // A half ended if the side or inning changed, or if outs are back to zero after an out-making
  // result.
  bool endedHalf=match.Side!=side||match.Inning!=inning||
   match.Outs==0&&result is "out"or"stealOut"or"strikeout"or"buntGood"or"buntBad"or"buntStrikeout";
  if(endedHalf)line+=" "+T("halfEnd");
  // Runs before Update so that a computer pitch is already locked when the buttons are re-enabled.
  PreparePitch();
  Update();
  // Significant plays repeat the full status line; routine ones report only the outs and, in the
  // full format, the count.
  line+=" "+(endedHalf||delayedRuns>0||match.Finished?status.Text:string.Format(T("briefOuts"),match.Outs)+(match.FullGame?" "+string.Format(T("count"),match.Balls,match.Strikes):""));
  // The base description is added only when occupancy changed.
  if(!previousBases.SequenceEqual(match.Bases))line+=" "+bases.Text;
  Announce(line);
  sounds.Play(GameSounds.Plan(result,endedHalf,match.Finished));
  // Recorded only for games against the computer, with true when Runs[0] exceeds Runs[1].
  if(match.Finished&&localPitching.IsChecked!=true)SoloRecord.Record(match.Runs[0]>match.Runs[1]);
 }

 /// <summary>
 /// With before set, the action waits one delay first, which gives the computer's at-bat a pause.
 /// Every action is followed by a second delay so its result can be heard before input returns.
 /// Cancellation ends either wait quietly, and an action whose wait was cancelled beforehand never
 /// runs.
 /// </summary>
 async Task RunPaced(Action action,bool before=false)
 {
  if(turnBusy)return;
  var cancellation=new CancellationTokenSource();
  turnWait=cancellation;turnBusy=true;Update();
  try
  {
   if(before)
    await Task.Delay(TimeSpan.FromSeconds(sounds.Preferences.TurnDelaySeconds),cancellation.Token);
   cancellation.Token.ThrowIfCancellationRequested();
   action();
   await Task.Delay(TimeSpan.FromSeconds(sounds.Preferences.TurnDelaySeconds),cancellation.Token);
  }
  catch(OperationCanceledException){}
  finally
  {
   // Only the call still owning turnWait clears the busy state; after Restart replaces or clears
   // turnWait, an older call leaves it alone.
   if(!closed&&turnWait==cancellation)
   {
    turnWait=null;turnBusy=false;Update();
    if(IsActive)(pitches.FirstOrDefault(x=>x.IsEnabled)??actions.FirstOrDefault(x=>x.IsEnabled))?.Focus();
   }
   cancellation.Dispose();
  }
 }

 void Restart()
 {
  // Cancelling makes any pending RunPaced skip its action, or its reset if the action has already
  // run.
  turnWait?.Cancel();turnWait=null;turnBusy=false;
  // Format index 1 selects the full game.
  match=new(null,format.SelectedIndex==1);
  history.Items.Clear();
  PreparePitch();Update();
  Announce(T("newStarted"),true);
  sounds.Play("umpire_play_ball");
 }

 void ShowSoundSettings()
 {
  sounds.Stop();
  var dialog=new Window{Owner=this,Title=T("soundSettings"),Width=500,Height=560,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  var panel=new StackPanel{Margin=new(20)};
  var mute=new CheckBox{Content=T("soundMute"),IsChecked=sounds.Preferences.Muted,Margin=new(0,8,0,16)};
  mute.Checked+=(_,_)=>{sounds.Preferences.Muted=true;sounds.Apply();};
  mute.Unchecked+=(_,_)=>{sounds.Preferences.Muted=false;sounds.Apply();};
  panel.Children.Add(mute);
  foreach(var crowd in new[]{false,true})
  {
   var label=T(crowd?"crowdVolume":"effectsVolume");
   panel.Children.Add(new TextBlock{Text=label});
   // Sliders run from 0 to 100 in steps of 5 and map to preference fractions: 0.35 shows as 35.
   var slider=new Slider{Minimum=0,Maximum=100,TickFrequency=5,IsSnapToTickEnabled=true,Value=100*(crowd?sounds.Preferences.Crowd:sounds.Preferences.Effects),Margin=new(0,8,0,16)};
   AutomationProperties.SetName(slider,label);
   // Each change is applied at once; closing the dialog does not revert it.
   slider.ValueChanged+=(_,e)=>{if(crowd)sounds.Preferences.Crowd=e.NewValue/100;else sounds.Preferences.Effects=e.NewValue/100;sounds.Apply();};
   panel.Children.Add(slider);
  }
  panel.Children.Add(new TextBlock{Text=T("turnDelay")});
  // The turn delay runs from 0 to 5 seconds in half-second steps, and RunPaced reads it at each
  // wait.
  var delay=new Slider{Minimum=0,Maximum=5,TickFrequency=0.5,IsSnapToTickEnabled=true,Value=sounds.Preferences.TurnDelaySeconds,Margin=new(0,8,0,16)};
  AutomationProperties.SetName(delay,T("turnDelay"));
  delay.ValueChanged+=(_,e)=>{sounds.Preferences.TurnDelaySeconds=e.NewValue;sounds.Apply();};
  panel.Children.Add(delay);
  panel.Children.Add(new TextBlock{Text=T("soundChoose")});
  // The selected index maps back to GameSounds.Events by position, so both lists keep the same
  // order.
  var choices=new ComboBox{ItemsSource=GameSounds.Events.Select(x=>T("sound_"+x)).ToArray(),SelectedIndex=0,Margin=new(0,8,0,8)};
  AutomationProperties.SetName(choices,T("soundChoose"));panel.Children.Add(choices);
  var preview=new Button{Content=T("soundPreview"),Padding=new(8)};
  preview.Click+=(_,_)=>{if(choices.SelectedIndex>=0)sounds.Play(GameSounds.Events[choices.SelectedIndex]);};panel.Children.Add(preview);
  var stop=new Button{Content=T("soundStop"),Padding=new(8),Margin=new(0,8,0,8)};
  stop.Click+=(_,_)=>sounds.Stop();panel.Children.Add(stop);
  var close=new Button{Content=T("close"),IsCancel=true,Padding=new(8)};close.Click+=(_,_)=>dialog.Close();panel.Children.Add(close);
  dialog.Content=panel;dialog.Closed+=(_,_)=>sounds.Stop();
  dialog.ContentRendered+=(_,_)=>mute.Focus();dialog.ShowDialog();
 }

 /// <summary>
 /// The history always receives the full text. Detailed announcements speak it as well, while brief
 /// ones speak only the result and phase. Raising LiveRegionChanged prompts screen readers to read
 /// the feedback, and the peer is created if none exists yet.
 /// </summary>
 void Announce(string result,bool detailed=false)
 {
  var full=result+" "+status.Text+" "+bases.Text+" "+phase.Text;var spoken=detailed?full:result+" "+phase.Text;
  feedback.Text=spoken;AutomationProperties.SetName(feedback,spoken);
  history.Items.Add(full);history.ScrollIntoView(history.Items[^1]);
  var peer=UIElementAutomationPeer.FromElement(feedback)??UIElementAutomationPeer.CreatePeerForElement(feedback);
  peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
 }

 void ShowHelp()
 {
  sounds.Stop();
  // Focus is restored to this element after the modal help closes, if it is still enabled.
  var focused=Keyboard.FocusedElement;
  var help=new Window{Owner=this,Title=T("help"),Width=680,Height=540,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  var panel=new DockPanel{Margin=new(16)};
  var close=new Button{Content=T("close"),IsCancel=true,Padding=new(12,6,12,6),HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,12,0,0)};
  close.Click+=(_,_)=>help.Close();DockPanel.SetDock(close,Dock.Bottom);panel.Children.Add(close);
  var body=new TextBox{Text=T("helpText"),IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=16,Padding=new(8)};
  AutomationProperties.SetName(body,T("help"));panel.Children.Add(body);
  help.Content=panel;help.ContentRendered+=(_,_)=>{body.Focus();body.CaretIndex=0;};
  help.ShowDialog();if(focused is UIElement element&&element.IsEnabled)element.Focus();
 }

 void Update()
 {
  status.Text=string.Format(T("status"),T(match.Side==0?"top":"bottom"),match.Inning,match.Outs,match.Runs[0],match.Runs[1]);
  status.Text=T(match.FullGame?"fullFormat":"quickFormat")+". "+status.Text;
  if(match.FullGame&&!match.Finished)status.Text+=" "+string.Format(T("count"),match.Balls,match.Strikes);
  bases.Text=string.Format(T("bases"),match.Bases.Select(b=>T(b?"occupied":"empty")).ToArray());
  // While the computer's at-bat is pending, this shows a thinking message; local play names the
  // batting and pitching sides; solo play shows the role of the player.
  phase.Text=!match.Finished?
   turnBusy&&match.PitchReady&&match.Side==1&&localPitching.IsChecked!=true?T("computerThinking")
   :localPitching.IsChecked==true?string.Format(T(match.PitchReady?"battingPhase":"pitchingPhase"),T(match.Side==0?"away":"home"),T(match.Side==0?"home":"away"))
   :T(match.Side==0?"soloBatting":"soloPitching")
   :T("finished");
  foreach(var button in pitches)
  {
   // Pitch buttons appear in local play, or in solo play when the player pitches, which is side 1.
   button.Visibility=localPitching.IsChecked==true||match.Side==1?Visibility.Visible:Visibility.Collapsed;
   button.IsEnabled=!turnBusy&&!match.Finished&&!match.PitchReady;
  }
  // Batting is enabled only after a pitch is locked and when a person bats: either side in local
  // play, side 0 in solo play.
  actions[1].IsEnabled=!turnBusy&&!match.Finished&&match.PitchReady&&(localPitching.IsChecked==true||match.Side==0);
  actions[0].IsEnabled=actions[1].IsEnabled;
  // A bunt needs fewer than two outs and at least one runner.
  actions[2].IsEnabled=actions[0].IsEnabled&&match.Outs<2&&match.Bases.Any(x=>x);
  // A steal needs a runner on first with second base open.
  actions[3].IsEnabled=actions[0].IsEnabled&&match.Bases[0]&&!match.Bases[1];
  actions[4].Visibility=match.FullGame?Visibility.Visible:Visibility.Collapsed;
  actions[4].IsEnabled=actions[0].IsEnabled;
  if(match.Finished)
  {
   // Home is named only with strictly more runs; equal runs select index 0.
   var winner=match.Runs[1]>match.Runs[0]?1:0;
   status.Text+=" "+string.Format(T("winner"),T(winner==0?"away":"home"),match.Runs[winner],match.Runs[1-winner]);
  }
 }
}
