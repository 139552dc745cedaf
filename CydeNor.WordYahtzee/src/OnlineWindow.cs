/*
 * Runs an accessible Word Yahtzee client that lists, creates, joins and plays online tables
 * through a web service, switching between a lobby panel and a game panel that share one status
 * line read out by screen readers. User actions go through Run, and the two-second timer goes
 * through Execute. Run refuses to start while another action is busy and waits for any pending
 * poll, so requests from one window never overlap. Get and Post turn responses into records or
 * throw with the server's message, which Execute announces. Update enables controls from each
 * snapshot and rebuilds the lists only when the table version changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using CydeNor.Accessibility;
using CydeNor.Social;

namespace CydeNor.WordYahtzee;

sealed class OnlineWindow:Window
{
	/// <summary>
	/// Snapshot of a table as the server reports it: Dice and Held are parallel by die, Scores and
	/// Categories by scorecard row, and Version is sent back with game actions.
	/// </summary>
	private sealed record Table(string Id,int Version,string Phase,string Owner,bool Member,Player[] Players,string? Name,string? Visibility,bool IsOwner,string? Current,bool YourTurn,bool CanStart,bool CanRemove,bool MustScoreZero,int Rolls,string[] Dice,bool[] Held,int?[] Scores,string[] Categories,string? Result,string LastAction);
	private sealed record Player(string Name,int Total);
	private sealed record Leaderboard(Leader[] Leaders);
	private sealed record Leader(string DisplayName,int Wins,int Games,int BestScore);
	private sealed record Problem(string Message);
	/// <summary>
	/// Per-table calls append "/{Id}" and name what to do in an action field of the posted body.
	/// </summary>
	const string Route="api/word-yahtzee/tables";
	readonly HttpClient http;readonly SocialApi social;readonly DispatcherTimer timer;
	readonly StackPanel lobby=new(),game=new();
	readonly ListBox tables=new(),dice=new(),categories=new();
	readonly TextBox word=new();
	readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};
	readonly SoundPlayer turn,rolling;
	readonly Button start,remove,roll,hold,score,zero;
	/// <summary>
	/// Kept parallel to the tables list items, so a list index is also an index into this array.
	/// </summary>
	Table[] entries=[];
	Table? table;
	/// <summary>
	/// closed is checked after each await so nothing touches the window after its client and sounds
	/// are disposed; busy is owned by Run.
	/// </summary>
	bool closed,busy;
	/// <summary>
	/// Latest timer refresh; Run awaits it before starting a user action.
	/// </summary>
	Task poll=Task.CompletedTask;

	public OnlineWindow(string token)
	{
		// The social client shares this HttpClient and so sends the same bearer token; a request
		// past eight seconds fails with TaskCanceledException, which Execute reports.
		http=new(){BaseAddress=new("https://games.example/"),Timeout=TimeSpan.FromSeconds(8)};social=new(http);http.DefaultRequestHeaders.Authorization=new("Bearer",token);
		Title="Word Yahtzee online";Width=660;Height=670;
		var content=new StackPanel{Margin=new(18)};Content=new ScrollViewer{Content=content,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
		content.Children.Add(lobby);content.Children.Add(game);content.Children.Add(status);AutomationProperties.SetLiveSetting(status,AutomationLiveSetting.Polite);
		List(lobby,tables,"Online tables",140);
		Button(lobby,"_Create table",CreateTable);Button(lobby,"Manage _invitations",ManageInvitations);
		Button(lobby,"Close _empty table",CloseEmpty);
		Button(lobby,"_Join selected table",()=>Run(Join));Button(lobby,"_Leaderboard",()=>Run(ShowLeaders));
		start=Button(game,"_Start game",()=>Act("start"));
		remove=Button(game,"Remove _stalled player",()=>Confirm("remove",$"Remove {table?.Current}?"));
		roll=Button(game,"_Roll dice",()=>Act("roll"));List(game,dice,"Letter dice",175);dice.FontSize=20;
		hold=Button(game,"_Hold or release selected die",()=>Act("hold"));
		// The hold button depends on a die being selected, so it is re-evaluated on every
		// selection change.
		dice.SelectionChanged+=(_,_)=>UpdateHold();
		game.Children.Add(new Label{Content="_Word",Target=word});game.Children.Add(word);List(game,categories,"Your scorecard",145);
		score=Button(game,"_Score word",()=>Act("score"));
		zero=Button(game,"Score _zero",()=>Confirm("zero","Use zero for this category?"));
		Button(game,"Return to _lobby",()=>Run(ReturnToLobby));ShowLobby();
		PreviewKeyDown+=Keys;
		turn=Cue("YourTurn.wav");rolling=Cue("DiceRoll.wav");
		timer=new(){Interval=TimeSpan.FromSeconds(2)};
		// Calls Execute rather than Run so polling never sets busy; a tick is skipped while an
		// action runs or the last poll is still pending.
		timer.Tick+=(_,_)=>{if(!busy&&poll.IsCompleted)poll=Execute(Refresh);};
		Loaded+=async(_,_)=>{
			tables.Focus();
			// The timer starts only after the first refresh, and not at all if the window closed
			// during that await.
			await Run(Refresh);if(!closed)timer.Start();
		};
		Closed+=(_,_)=>{closed=true;timer.Stop();http.Dispose();turn.Dispose();rolling.Dispose();};
	}
	/// <summary>
	/// Loads a sound embedded in this assembly by its manifest resource name.
	/// </summary>
	static SoundPlayer Cue(string name)=>new(typeof(OnlineWindow).Assembly.GetManifestResourceStream(name));
	static void List(Panel parent,ListBox list,string name,double height)
	{list.Height=height;AutomationProperties.SetName(list,name);parent.Children.Add(list);}
	static Button Button(Panel parent,string title,Func<Task> action)
	{
		var result=new Button{Content=title,HorizontalAlignment=HorizontalAlignment.Left,Margin=new(0,3,0,3)};
		result.Click+=async(_,_)=>await action();
		parent.Children.Add(result);return result;
	}
	/// <summary>
	/// With no seated table this reloads the lobby list; otherwise it re-reads only the seated
	/// table.
	/// </summary>
	async Task Refresh()
	{
		if(table is null)
		{ShowEntries(await Get<Table[]>(Route));return;}
		var fresh=await Get<Table>($"{Route}/{table.Id}");
		// A snapshot with Member false means the player lost the seat, so the window falls back to
		// the lobby.
		if(closed)return;if(fresh.Member)Update(fresh);else{ShowLobby();Announce("You are no longer seated at the table.");}
	}
	void ShowEntries(Table[] fresh,string? selectedId=null)
	{
		if(closed)return;
		// The selected Id is read before entries is replaced, because the list index still refers
		// to the old array.
		var selected=selectedId??(tables.SelectedIndex>=0?entries[tables.SelectedIndex].Id:null);
		var ids=!entries.Select(item=>item.Id).SequenceEqual(fresh.Select(item=>item.Id));
		entries=fresh;
		var names=fresh.Select(item=>$"{item.Name??item.Owner}, {item.Visibility??"public"}, {item.Players.Length} players, {item.Phase}").ToArray();
		// ItemsSource is reset only when ids or text differ, so a routine poll leaves selection
		// and screen reader focus alone.
		if(ids||!names.SequenceEqual(tables.Items.Cast<string>()))tables.ItemsSource=names;
		// Selection follows the Id to its new position; if it vanished, FindIndex gives -1 and Max
		// moves the selection to the first row.
		if(fresh.Length>0)tables.SelectedIndex=Math.Max(0,Array.FindIndex(fresh,item=>item.Id==selected));
	}
	async Task ShowLeaders()
	{
		var board=await Get<Leaderboard>("api/word-yahtzee/leaderboard");
		if(closed)return;
		var lines=board.Leaders.Select((entry,index)=>$"{index+1}. {entry.DisplayName}, {entry.Wins} wins in {entry.Games} games, best score {entry.BestScore}.");
		var message=board.Leaders.Length==0?"No ranked results yet.":string.Join(Environment.NewLine,lines);
		new AccessibleHelpWindow(this,"Word Yahtzee leaderboard",message).ShowDialog();
	}
	Task CreateTable()
	{
		var dialog=new TableSettingsWindow(this,social);
		if(dialog.ShowDialog()!=true)return Task.CompletedTask;
		return Run(async()=>{
			var created=await Post<Table>(Route,dialog.Settings);
			if(closed)return;
			var fresh=new List<Table>{created};
			// The new table goes first and any copy of it already in the list is dropped.
			fresh.AddRange(entries.Where(item=>item.Id!=created.Id));
			ShowEntries(fresh.ToArray(),created.Id);
			tables.Focus();Announce($"Created {created.Name}. Choose Join selected table to take a seat.");
		});
	}
	Task ManageInvitations()
	{
		var entry=SelectedTable();
		// Invitations apply only to waiting private tables owned by this player.
		if(entry?.IsOwner!=true||entry.Visibility!="private"||entry.Phase!="waiting")
		{Announce("Select one of your waiting private tables.");return Task.CompletedTask;}
		var dialog=new Window{Owner=this,Title="Manage invited players",Width=430,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner};
		var name=new TextBox();
		var favoriteChoices=new FavoriteInvitations();
		var panel=new StackPanel{Margin=new(18)};panel.Children.Add(favoriteChoices);panel.Children.Add(new Label{Content="Player _display name",Target=name});panel.Children.Add(name);
		string? action=null;
		Button(panel,"_Invite",()=>Act("invite"));Button(panel,"_Remove invitation",()=>Act("uninvite"));
		// Records the choice and closes the dialog; the window's own Act is hidden here.
		Task Act(string choice)
		{
			// Invite needs a typed name or at least one favorite ticked; removing an invitation
			// needs a name. Otherwise the dialog stays open.
			if(string.IsNullOrWhiteSpace(name.Text)&&(choice!="invite"||favoriteChoices.Selected.Count<=0))return Task.CompletedTask;
			action=choice;dialog.DialogResult=true;
			return Task.CompletedTask;
		}
		panel.Children.Add(new Button{Content="Cancel",IsCancel=true});dialog.Content=panel;
		dialog.Loaded+=async(_,_)=>{
			name.Focus();
			// Favorites load after the dialog appears; on failure only the header changes and
			// typed names still work.
			try{favoriteChoices.Load(await social.RelationshipsAsync());}
			catch(Exception){favoriteChoices.Header="Favorites are temporarily unavailable";}
		};
		if(dialog.ShowDialog()!=true||action==null)return Task.CompletedTask;
		return Run(async()=>{
			await Post<Table>($"{Route}/{entry.Id}",new{action,name=name.Text.Trim(),accounts=favoriteChoices.Selected.Select(player=>player.AccountId).ToArray()});
			if(!closed)Announce(action=="invite"?"Invitation added.":"Invitation removed.");
		});
	}
	Table? SelectedTable()
		=>tables.SelectedIndex>=0?entries[tables.SelectedIndex]:null;
	Task CloseEmpty()
		=>Run(async()=>{
			var entry=SelectedTable();
			// Only an empty waiting table owned by this player can be closed.
			if(entry?.IsOwner!=true||entry.Phase!="waiting"||entry.Players?.Length!=0)
			{Announce("Select an empty table you created.");return;}
			// table is null in the lobby, so Refresh reloads the table list after the close.
			await Post<Table>($"{Route}/{entry.Id}",new{action="close"});await Refresh();
			if(!closed)Announce("Table closed.");
		});
	async Task Join()
	{
		if(tables.SelectedIndex<0)
		{Announce("Choose a table first.");return;}
		var entry=entries[tables.SelectedIndex];
		var path=$"{Route}/{entry.Id}";
		// Members re-read the table; anyone else asks to join, and the server's answer is the
		// seated snapshot.
		var fresh=entry.Member?await Get<Table>(path):await Post<Table>(path,new{action="join"});
		Enter(fresh);
	}
	void Enter(Table fresh)
	{
		if(closed)return;Update(fresh);
		// Focus goes to roll on your turn, to start when the game can begin, and otherwise to the
		// scorecard.
		if(fresh.YourTurn)roll.Focus();else if(fresh.CanStart)start.Focus();else categories.Focus();
		Announce(Roster()+" "+Turn());
	}
	Task Confirm(string action,string prompt)
	{
		// The version is captured before the modal prompt; if a poll changed the table meanwhile,
		// the answer is discarded instead of acting on a changed turn.
		var version=table?.Version;
		if(MessageBox.Show(this,prompt,Title,MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes
			||version!=table?.Version)return Task.CompletedTask;
		return Act(action);
	}
	Task Act(string action)
		=>Run(async()=>{
			if(table is null)return;
			var die=dice.SelectedIndex;
			// Each action sends the version, the selected die and category (-1 when none) and the
			// word text.
			var fresh=await Post<Table>($"{Route}/{table.Id}",new{action,version=table.Version,index=die,category=categories.SelectedIndex,word=word.Text});
			if(closed)return;
			Update(fresh);
			if(action is "score" or "zero")word.Clear();
			if(fresh.MustScoreZero)
			{categories.Focus();Announce("Word challenge failed. Choose an open category and score zero.");}
			if(action=="roll"){rolling.Play();dice.Focus();Announce(DiceText());}
			// die was captured before the post, and ReplaceItems keeps a selection in range, so
			// the same row is read back.
			if(action=="hold"){dice.Focus();Announce(dice.Items[die]!.ToString()!);}
		});
	async Task ReturnToLobby()
	{
		// Leaving is sent only before play starts; during a game the window just stops following
		// the table.
		if(table?.Phase=="waiting")
			await Post<Table>($"{Route}/{table.Id}",new{action="leave",version=table.Version});
		if(!closed)ShowLobby();
	}
	void ShowLobby()
	{
		// Clearing table switches Refresh back to listing tables.
		table=null;lobby.Visibility=Visibility.Visible;game.Visibility=Visibility.Collapsed;
		word.Clear();tables.Focus();
	}
	void Update(Table fresh)
	{
		var old=table;table=fresh;lobby.Visibility=Visibility.Collapsed;game.Visibility=Visibility.Visible;
		start.IsEnabled=fresh.CanStart;remove.IsEnabled=fresh.CanRemove;
		// Rolling needs your turn, no forced zero, fewer than three rolls and at least one free
		// die; for example, Rolls of 3 disables it.
		roll.IsEnabled=fresh.YourTurn&&!fresh.MustScoreZero&&fresh.Rolls<3&&!fresh.Held.All(value=>value);
		word.IsEnabled=fresh.YourTurn&&!fresh.MustScoreZero;
		// Both scoring buttons need at least one roll, and a word score is blocked while a zero is
		// forced.
		zero.IsEnabled=fresh.YourTurn&&fresh.Rolls>0;score.IsEnabled=zero.IsEnabled&&!fresh.MustScoreZero;
		UpdateHold();
		// An unchanged version means nothing changed, so lists are not rebuilt and nothing is
		// announced.
		if(old?.Version!=fresh.Version)
		{
			ReplaceItems(dice,fresh.Dice.Select((face,index)=>$"Die {index+1}, {face}, {(fresh.Held[index]?"held":"free")}"));
			ReplaceItems(categories,fresh.Scores.Select((points,index)=>fresh.Categories[index]+", "+(points is{}value?$"{value} points":"open")));
			// The turn cue plays only when the turn passes to this player, not on every poll
			// during it.
			if(fresh.YourTurn&&old?.YourTurn!=true){turn.Play();roll.Focus();}
			// Polls that changed none of these visible facts stay silent.
			if(fresh.Result is null&&fresh.LastAction==old?.LastAction&&fresh.Current==old?.Current
				&&fresh.CanStart==old?.CanStart)return;
			Announce((fresh.LastAction+" "+Turn()).Trim());
		}
	}
	static void ReplaceItems(ListBox list,IEnumerable<string> items)
	{
		var values=items.ToArray();
		// Identical contents leave the list alone so selection and focus survive.
		if(values.SequenceEqual(list.Items.Cast<string>()))return;
		var selected=list.SelectedIndex;
		list.ItemsSource=values;
		// The old selection is kept in range: -1 becomes 0, and index 6 with five items becomes 4.
		if(values.Length>0)list.SelectedIndex=Math.Clamp(selected,0,values.Length-1);
	}
	void UpdateHold()
		=>hold.IsEnabled=table?.YourTurn is true&&table.Rolls is >=1 and <=2&&!table.MustScoreZero
			&&dice.SelectedIndex>=0;
	string DiceText()=>table?.Rolls is >0?$"Roll {table.Rolls} of 3. {string.Join(". ",dice.Items.Cast<string>())}.":"The dice have not been rolled.";
	string Roster()=>"Players. "+string.Join(". ",table!.Players.Select(player=>$"{player.Name}, {player.Total} points"))+".";
	string Turn()=>table!.Phase switch
	{
		"playing" when table.MustScoreZero=>"Word challenge failed. Choose an open category and score zero.",
		"playing"=>table.YourTurn?"It is your turn.":$"{table.Current}'s turn.",
		"finished"=>table.Result??"Game complete.",
		_ when table.IsOwner&&table.CanStart=>"Your table is ready. Choose Start game.",
		_ when table.IsOwner=>"Your table needs at least two seated players before you can start.",
		_=>"Waiting for the creator to start."
	};
	async void Keys(object sender,KeyEventArgs e)
	{
		if(e.Key==Key.F1)
		{
			e.Handled=true;
			new AccessibleHelpWindow(
				this,
				"Online Word Yahtzee",
				"Join or create a table. The creator starts with 2 to 10 players.\r\nP reads the players and scores. T reads whose turn it is.\r\nR rolls. Arrows review dice. Enter or Space holds or releases a die. 1 through 7 read individual dice. D reads all dice.\r\nF2 opens word entry. Enter moves to the scorecard. Escape returns to the dice.\r\nEnter or Space on a category submits the word. The highest total after eight categories wins.\r\nAn invalid word forces you to score zero in an open category.\r\nThe creator can remove another player after a two-minute stalled turn.").ShowDialog();
			return;
		}
		// Any modifier leaves the key to its default, such as Alt access keys.
		if(Keyboard.Modifiers!=ModifierKeys.None)return;
		if(table is null)
		{
			if(e.Key==Key.Enter&&tables.IsKeyboardFocusWithin&&!e.IsRepeat)
			{e.Handled=true;await Run(Join);}
			return;
		}
		var editing=word.IsKeyboardFocusWithin;
		// F2 enters the word box; in it, Escape goes to the scorecard and Enter to the dice.
		if(e.Key==Key.F2||(editing&&e.Key is Key.Escape or Key.Enter))
		{
			e.Handled=true;
			if(editing&&e.Key==Key.Escape)categories.Focus();
			else if(editing)dice.Focus();
			else if(word.IsEnabled)word.Focus();
			return;
		}
		if(editing)return;
		// Keys 1 to 7 on either row become die indexes 0 to 6; NumPad3 gives 2.
		var number=e.Key is >=Key.D1 and<=Key.D7?e.Key-Key.D1:e.Key is>=Key.NumPad1 and<=Key.NumPad7?e.Key-Key.NumPad1:-1;
		if(number>=0)
		{e.Handled=true;Announce(number<dice.Items.Count?dice.Items[number]!.ToString()!:"The dice have not been rolled.");}
		else if(e.Key is Key.R)
		{e.Handled=true;if(!e.IsRepeat&&roll.IsEnabled)await Act("roll");}
		else if(e.Key is Key.D)
		{e.Handled=true;Announce(DiceText());}
		else if(e.Key is Key.P or Key.S or Key.T)
		{e.Handled=true;Announce(e.Key==Key.T?Turn():Roster());}
		else if(e.Key is Key.Space or Key.Enter)
		{
			// Space and Enter elsewhere keep their default, such as pressing a focused button.
			if(!dice.IsKeyboardFocusWithin&&!categories.IsKeyboardFocusWithin)return;
			e.Handled=true;if(e.IsRepeat||!table.YourTurn)return;
			if(dice.IsKeyboardFocusWithin&&hold.IsEnabled)await Act("hold");
			else if(categories.IsKeyboardFocusWithin)
			{
				// A forced zero still needs confirmation before the category is spent.
				if(table.MustScoreZero)await Confirm("zero","Use zero for this category?");
				else await Act("score");
			}
		}
	}
	void Announce(string message)
	{
		status.Text=message;
		UIElementAutomationPeer.CreatePeerForElement(status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
	}
	/// <summary>
	/// A second action while one is busy is dropped, not queued.
	/// </summary>
	async Task Run(Func<Task> action)
	{
		if(busy||closed)return;
		busy=true;
		try{await poll;if(!closed)await Execute(action);}
		finally{busy=false;}
	}
	async Task Execute(Func<Task> action)
	{
		try{await action();}
		catch(Exception error)when(error is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
		{
			// The same error is not announced again on every failing poll.
			if(!closed&&status.Text!=error.Message)Announce(error.Message);
		}
	}
	async Task<T> Get<T>(string path)
		=>await Read<T>(await http.GetAsync(path));
	async Task<T> Post<T>(string path,object payload)
		=>await Read<T>(await http.PostAsJsonAsync(path,payload));
	static async Task<T> Read<T>(HttpResponseMessage response)
	{
		using(response)
		{
			if(!response.IsSuccessStatusCode)
			{
				// The server's message is used only when the error body is JSON; otherwise the
				// status code is shown.
				var problem=response.Content.Headers.ContentType?.MediaType=="application/json"?await response.Content.ReadFromJsonAsync<Problem>():null;
				throw new InvalidOperationException(problem?.Message??$"Online Word Yahtzee is unavailable ({(int)response.StatusCode}).");
			}
			// A success with an empty or null body counts as a failure, like any other error
			// response.
			return await response.Content.ReadFromJsonAsync<T>()??throw new InvalidOperationException("The server returned no table information.");
		}
	}
}
