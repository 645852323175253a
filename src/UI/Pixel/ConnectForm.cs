using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UI.Pixel
{
	/// <summary>A listed game as one line: its name, address, join code and what its query
	/// answered (players, capacity, ping).</summary>
	public struct ListedGame
	{
		public string Name, Address, Code, Rules, Map, Mods, Mode;
		public int Players, Max, Ping;
		public bool Pinned, Up;
		/// <summary>How many / of how many, when the query answered; "down" when it didn't.</summary>
		public string Shown
			=> Up ? Players.ToString(CultureInfo.InvariantCulture) + "/" + Max.ToString(CultureInfo.InvariantCulture) + (Ping >= 0 ? "  " + Ping.ToString(CultureInfo.InvariantCulture) + " ms" : "") : "down";
		/// <summary>
		/// A Max of zero or less means no cap, so any game that answered is joinable.
		/// </summary>
		public bool Joinable => Up && (Max <= 0 || Players < Max);
	}

	/// <summary>The centre pane when nothing is waiting to be set: Host / Join over a playground.
	/// Pixel models form rows so keyboard and controller input can address focusable controls;
	/// the renderer decides whether a text row is drawn inline or as the caret box below.</summary>
	public sealed partial class ConnectForm
	{
		/// <summary>
		/// MostRecent caps the remembered servers. MinPlayers is the floor for every player count.
		/// </summary>
		public const int MostRecent = 6, MinPlayers = 2;
		public const string NamePref = "net.name", AddressPref = "net.address", JoinByPref = "net.joinby", HostByPref = "net.hostby",
			PortPref = "net.hostport", PlayersPref = "net.hostplayers", RecentPref = "net.recent", GmPref = "net.gm",
			KeyPrefix = "net.key.", RelayKeyPref = "net.key.relay", ChoicePref = "net.host.";
		public const string PortReason = "Choose a port from 1 to 65535.";

		/// <summary>The fixed server the mode names, if any; when it is set the form joins
		/// that address instead of one the player types.
		/// </summary>
		public Modes.FixedServer Server => Options.Server;

		readonly IPrefs _prefs;
		public readonly string Title;
		public readonly bool CanHost, CanJoin;
		public readonly int MaxPlayers;
		public readonly Modes.ConnectOptions Options;
		public bool TwoPages => CanHost && CanJoin;

		public ConnectPage Page;
		public JoinBy JoinBy;
		public HostBy HostBy;
		public readonly TextLine Address = new(64, TextLine.Kind.Address, 0), Code = new(12, TextLine.Kind.Code, 0), Name = new(24, TextLine.Kind.Name, 24), Key = new(64, TextLine.Kind.Any, 0), Port = new(5, TextLine.Kind.Number, 0), Password = new(64, TextLine.Kind.Any, 0);
		public int Players;
		public bool AskGm, SteamNames;
		public string Error;
		public bool Busy;

		public readonly List<RecentServer> Recent = new();
		/// <summary>The game's own "Start with" options, offered on the host page.</summary>
		public readonly List<Modes.HostChoice> Choices = new();
		/// <summary>Which visible form row owns focus.
		/// </summary>
		public int Focus { get; private set; }
		readonly List<FormRow> _rows = new();
		public IReadOnlyList<FormRow> Rows => _rows;

		public ConnectForm(IPrefs prefs, string title, bool canHost, int maxPlayers)
			: this(prefs, title, canHost, maxPlayers, null) { }

		public ConnectForm(IPrefs prefs, string title, bool canHost, int maxPlayers, Modes.ConnectOptions options)
		{
			_prefs = prefs;
			Options = options ?? Modes.ConnectOptions.Everything;
			Title = Options.Server?.Title ?? title ?? "";
			CanHost = canHost && Options.Has(Modes.ConnectPages.Host);
			// Joining is forced on when hosting is unavailable, so the form always has a page.
			CanJoin = Options.Has(Modes.ConnectPages.Join) || !CanHost;
			// This keeps at least two players even when the game passes less. Players starts at
			// the maximum.
			MaxPlayers = Math.Max(MinPlayers, maxPlayers);
			Players = MaxPlayers;
			// This default is set before Load so a saved port replaces it.
			Port.Set(((ushort)7777).ToString(CultureInfo.InvariantCulture));
			Load();
			// A game that put the form in a mode names the way itself, so the form doesn't
			// offer a relay code where one cannot work.
			if (Options.Join != Modes.JoinWays.Pick) JoinBy = Options.Join == Modes.JoinWays.Code ? JoinBy.Code : JoinBy.Address;
			if (Options.Host != Modes.HostWays.Choose) HostBy = Options.Host == Modes.HostWays.Direct ? HostBy.Direct : HostBy.Relay;
			if (Options.Port != 0) Port.Set(Options.Port.ToString(CultureInfo.InvariantCulture));
			// The mode's count is clamped to 2..MaxPlayers.
			if (Options.Players > 0) Players = Math.Max(MinPlayers, Math.Min(MaxPlayers, Options.Players));
			// A fixed server is applied last, so it wins over a mode that asked for join by code
			// and over a saved address.
			if (Server != null) { JoinBy = JoinBy.Address; Address.Set(Server.Where); }
			// The host page comes first only when joining is off or the mode starts on Host.
			if (CanHost && (!CanJoin || Options.Start == Modes.ConnectPages.Host)) Page = ConnectPage.Host;
			else Page = ConnectPage.Join;
			Build();
		}

		/// <summary>The row drawn "lit" -- the row last settled on by the cursor, the stick,
		/// or the arrows.
		/// </summary>
		public FormRow Lit => _rows.Count == 0 ? default : _rows[Focus];

		/// <summary>One place a form row is minted: the row the renderer draws and the
		/// keyboard/stick/pointer move over.
		/// </summary>
		void Add(FormRowId id, FormRowKind kind, string label, string value, string note, bool enabled = true)
		{
			_rows.Add(new FormRow { Id = id, Kind = kind, Label = label, Value = value, Note = note, Enabled = enabled });
		}

		void AddText(FormRowId id, string label, TextLine line, string note)
		{
			_rows.Add(new FormRow { Id = id, Kind = FormRowKind.Text, Label = label, Line = line, Note = note, Enabled = true });
		}

		/// <summary>Finds the row of this kind (and, for a recent game, which one) and sits
		/// on it; false when there is no such enabled row.</summary>
		public bool FocusOn(FormRowId id, int index = 0)
		{
			// Recent rows also match on Index; for any other id the first match is taken.
			int at = _rows.FindIndex(r => r.Id == id && (id != FormRowId.Recent || r.Index == index));
			if (at < 0 || !_rows[at].Enabled) return false;
			Focus = at;
			return true;
		}

		/// <summary>Arrows and the stick step the focusable rows and skip a greyed one.</summary>
		public void Step(int way)
		{
			if (way != 0) Focus = MenuFocus.Next(Focus, way, _rows.Count, i => _rows[i].Enabled);
		}

		/// <summary>A mouse settles the focus on the row it is over; a greyed or unknown
		/// row leaves it where it was.
		/// </summary>
		public void Point(int row)
		{
			if (row >= 0 && row < _rows.Count && _rows[row].Enabled) Focus = row;
		}

		/// <summary>Switches between the two pages and lands on the first enabled row.
		/// </summary>
		public void SwitchPage(int way)
		{
			if (!TwoPages || way == 0) return;
			Page = Page == ConnectPage.Host ? ConnectPage.Join : ConnectPage.Host;
			Error = null;
			Build();
			Focus = MenuFocus.Settle(0, _rows.Count, i => _rows[i].Enabled);
		}

		/// <summary>Turns the lit row (Left/Right or the stick); false when nothing changed, so the
		/// caller knows the click was wasted.
		/// </summary>
		public bool Turn(int way)
		{
			// This guard keeps _rows[Focus] from being read on an empty form.
			if (way == 0 || _rows.Count == 0) return false;
			FormRow here = _rows[Focus];
			switch (here.Id)
			{
				case FormRowId.JoinBy: JoinBy = JoinBy == JoinBy.Address ? JoinBy.Code : JoinBy.Address; break;
				case FormRowId.HostBy: HostBy = HostBy == HostBy.Direct ? HostBy.Relay : HostBy.Direct; break;
				case FormRowId.AskGm: AskGm = !AskGm; break;
				case FormRowId.HostChoice: {
					var mine = Choices[here.Index]; int n = mine.Values.Length;
					// With fewer than two values there is nothing to turn to.
					if (n < 2) return false;
					// This wraps both ways. With three values, stepping back from 0 gives ((-1 %
					// 3) + 3) % 3 = 2.
					mine.Picked = ((mine.Picked + (way > 0 ? 1 : -1)) % n + n) % n; break;
				}
				case FormRowId.Players: {
					int next = Math.Max(MinPlayers, Math.Min(MaxPlayers, Players + (way > 0 ? 1 : -1)));
					// At a bound nothing moves, which reports a wasted click.
					if (next == Players) return false;
					Players = next; break;
				}
				default: return false;
			}
			// Labels and values are baked into rows, so any change rebuilds them.
			Error = null;
			Build();
			return true;
		}

		/// <summary>What Return/click did on the lit row: type into a box, or the control's own
		/// choice; the caller carries out the answer (it holds the modal and the edit session).
		/// </summary>
		public FormAction Choose()
		{
			if (_rows.Count == 0) return FormAction.None;
			FormRow here = _rows[Focus];
			if (!here.Enabled) return FormAction.None;
			switch (here.Kind)
			{
				case FormRowKind.Text: return FormAction.Edit;
				// Return moves a choice or toggle one step forward. A stepper only changes with
				// Left/Right.
				case FormRowKind.Choice: Turn(1); return FormAction.None;
				case FormRowKind.Toggle: Turn(1); return FormAction.None;
				case FormRowKind.Stepper: return FormAction.None;
				// Picking a recent game switches to address joining so the join that follows dials
				// that address.
				case FormRowKind.Recent: JoinBy = JoinBy.Address; Address.Set(Recent[here.Index].Address); return FormAction.Join;
			}
			switch (here.Id)
			{
				case FormRowId.Join: return FormAction.Join;
				case FormRowId.Host: return FormAction.Host;
				case FormRowId.Back: return FormAction.Back;
			}
			return FormAction.None;
		}

		/// <summary>Validates and returns what to dial; clears any previous error and sets one
		/// on failure (naming why). A saved key for this exact address is used when the key
		/// field is empty.
		/// </summary>
		public bool TryJoin(out Net.ConnectRequest request)
		{
			request = default;
			Error = null;
			if (Busy) return false;
			string name = Net.Wire.Accounts.NormalizeName(Name.Text);
			// With SteamNames an empty name is allowed through.
			if (!SteamNames && name.Length == 0) return Wrong("Choose a name of 1 to 24 letters.", FormRowId.Name);
			string key = Key.Text.Trim();
			// The saved key is looked up for whichever way and address the form shows now.
			if (key.Length == 0) key = SavedKey() ?? "";
			// An invite the player gave along is the key the host checks; hold it for the
			// request that is about to go out, so the form's own clearing can't drop it.
			if (Password.Text.Trim().Length > 0) Modes.Invite.Mine = Password.Text.Trim();
			if (key.Length > 0 && !Net.Wire.JoinKey.TryParse(key, out _, out string why)) return Wrong(why, FormRowId.Key);
			if (JoinBy == JoinBy.Code)
			{
				if (!Net.Session.RelayCode.LooksLikeCode(Code.Text)) return Wrong("Type the join code the host gave you.", FormRowId.Code);
				request = new Net.ConnectRequest { Relay = true, JoinCode = Net.Session.RelayCode.Normalize(Code.Text), Name = name, Key = key };
				return true;
			}
			string host;
			ushort port;
			// The address is parsed only to reject an unreadable one. The parsed host and port are
			// discarded, and the reason from TryAddress becomes the error.
			if (!Net.Session.SessionSetup.TryAddress(Address.Text, 0, out host, out port, out string bad)) return Wrong(bad, FormRowId.Address);
			// The address goes out as typed, with no separate port.
			request = new Net.ConnectRequest { Relay = false, Address = Address.Text.Trim(), Port = 0, Name = name, Key = key };
			return true;
		}

		/// <summary>Validates hosting; true with what to pass on, false with the reason set.</summary>
		public bool TryHost(out bool relay, out ushort port, out int players, out string name)
		{
			relay = HostBy == HostBy.Relay;
			port = 7777;
			players = Players;
			name = Net.Wire.Accounts.NormalizeName(Name.Text);
			Error = null;
			// Being busy or unable to host fails with Error left null.
			if (Busy || !CanHost) return false;
			// && binds tighter than ||, so both halves apply only to direct hosting.
			// NumberStyles.None rejects a sign or spaces, ushort rejects "70000", and the second
			// half rejects "0".
			if (!relay && !ushort.TryParse(Port.Text, NumberStyles.None, CultureInfo.InvariantCulture, out port) || (!relay && port == 0)) return Wrong(PortReason, FormRowId.Port);
			if (name.Length == 0) name = "Host";
			return true;
		}

		bool Wrong(string why, FormRowId row)
		{
			Error = why;
			// If that row is missing or greyed, focus stays where it was.
			FocusOn(row);
			return false;
		}

		/// <summary>The pref a key is saved under for this connection, or null when the
		/// address can't be read.
		/// </summary>
		public static string KeyPrefFor(bool relay, string address)
		{
			if (relay) return RelayKeyPref;
			if (!Net.Session.SessionSetup.TryAddress(address, 0, out string host, out ushort port, out _)) return null;
			// The host is lowercased and port 7777 adds nothing. "Example.org:7777" is kept under
			// "net.key.example.org", and port 7778 becomes "net.key.example.org:7778".
			return KeyPrefix + host.ToLowerInvariant() + (port == 7777 ? "" : ":" + port.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>The key saved for the connection the form currently points at, or null.</summary>
		public string SavedKey()
		{
			string pref = KeyPrefFor(JoinBy == JoinBy.Code, Address.Text);
			if (pref == null || _prefs == null) return null;
			string kept = _prefs.Get(pref, null);
			return string.IsNullOrWhiteSpace(kept) ? null : kept;
		}

		void Load()
		{
			if (_prefs == null) return;
			Name.Set(_prefs.Get(NamePref, ""));
			Address.Set(_prefs.Get(AddressPref, ""));
			JoinBy = _prefs.Get(JoinByPref, "0") == "1" ? JoinBy.Code : JoinBy.Address;
			// Here "1" means Direct and anything else means Relay, so relay is the default. This
			// must match the encoding in Save, which is the reverse of JoinBy's, where "1" means
			// Code.
			HostBy = _prefs.Get(HostByPref, "0") == "1" ? HostBy.Direct : HostBy.Relay;
			AskGm = _prefs.Get(GmPref, "0") == "1";
			string port = _prefs.Get(PortPref, null);
			if (!string.IsNullOrEmpty(port)) Port.Set(port);
			if (int.TryParse(_prefs.Get(PlayersPref, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int players))
				Players = Math.Max(MinPlayers, Math.Min(MaxPlayers, players));
			Recent.Clear();
			Recent.AddRange(ParseRecent(_prefs.Get(RecentPref, "")));
		}

		public void Save()
		{
			if (_prefs == null) return;
			_prefs.Set(NamePref, Name.Text);
			// Values that a fixed server or the mode dictates are not written, so the player's own
			// saved choice outlives that mode.
			if (Server == null) _prefs.Set(AddressPref, Address.Text);
			if (Server == null && Options.Join == Modes.JoinWays.Pick) _prefs.Set(JoinByPref, JoinBy == JoinBy.Code ? "1" : "0");
			if (Options.Host == Modes.HostWays.Choose) _prefs.Set(HostByPref, HostBy == HostBy.Direct ? "1" : "0");
			_prefs.Set(GmPref, AskGm ? "1" : "0");
			if (Options.Port == 0) _prefs.Set(PortPref, Port.Text);
			if (Options.Players <= 0) _prefs.Set(PlayersPref, Players.ToString(CultureInfo.InvariantCulture));
			_prefs.Set(RecentPref, FormatRecent(Recent));
			// A null value is kept as "". On the next Offer it matches nothing unless "" is one of
			// the values.
			foreach (var choice in Choices) _prefs.Set(ChoicePref + choice.Flag, choice.Value ?? "");
		}

		/// <summary>Offers the hosting game's own "Start with" options; each remembers its last
		/// picked value under a key of its own. Rebuilds the rows.
		/// </summary>
		public void Offer(IReadOnlyList<Modes.HostChoice> choices)
		{
			Choices.Clear();
			if (choices != null) foreach (var given in choices)
			{
				if (given?.Values == null || given.Values.Length == 0) continue;
				// A choice needs a label for every value, or it is left out.
				if (given.Shown == null || given.Shown.Length != given.Values.Length) continue;
				int kept = _prefs != null ? Array.IndexOf(given.Values, _prefs.Get(ChoicePref + given.Flag, "")) : -1;
				// A saved value that is still among Values wins. Otherwise the game's own Picked
				// is clamped into range.
				given.Picked = kept >= 0 ? kept : Math.Max(0, Math.Min(given.Picked, given.Values.Length - 1));
				Choices.Add(given);
			}
			Build();
		}

		public void Remember(in Net.ConnectRequest request)
		{
			// Relay joins and fixed-server joins never enter the recent list.
			if (!request.Relay && Server == null) AddRecent(Recent, request.Address, request.Name);
			string pref = KeyPrefFor(request.Relay, request.Address);
			// A key is saved only when it was typed. One filled in from SavedKey is not rewritten.
			// All relay joins share one key.
			if (pref != null && _prefs != null && !Key.IsEmpty) _prefs.Set(pref, Key.Text.Trim());
			Save();
			Build();
		}

		public static void AddRecent(List<RecentServer> list, string address, string name)
		{
			string where = (address ?? "").Trim();
			if (where.Length == 0) return;
			// The same connection counts once, however the address is spelled.
			string same = KeyPrefFor(false, where) ?? where.ToLowerInvariant();
			list.RemoveAll(r => string.Equals(KeyPrefFor(false, r.Address) ?? r.Address.ToLowerInvariant(), same, StringComparison.Ordinal));
			list.Insert(0, new RecentServer { Address = where, Name = name ?? "" });
			// The newest entry sits at index 0, and anything past the sixth is dropped.
			if (list.Count > MostRecent) list.RemoveRange(MostRecent, list.Count - MostRecent);
		}

		/// <summary>Entries are "address|name", escaped, joined by ';' in one pref.</summary>
		public static string FormatRecent(IReadOnlyList<RecentServer> list)
		{
			var text = new StringBuilder();
			foreach (var entry in list)
			{
				if (text.Length > 0) text.Append(';');
				text.Append(Escape(entry.Address)).Append('|').Append(Escape(entry.Name));
			}
			return text.ToString();
		}

		public static List<RecentServer> ParseRecent(string kept)
		{
			var list = new List<RecentServer>();
			if (string.IsNullOrEmpty(kept)) return list;
			foreach (string entry in kept.Split(';'))
			{
				if (entry.Length == 0) continue;
				// Both parts are escaped, so the first bar is always the separator. An entry with
				// no bar is an address with an empty name.
				int bar = entry.IndexOf('|');
				string address = Unescape(bar < 0 ? entry : entry.Substring(0, bar));
				string title = bar < 0 ? "" : Unescape(entry.Substring(bar + 1));
				// Blank addresses are skipped, and entries beyond MostRecent are ignored.
				if (address.Trim().Length > 0 && list.Count < MostRecent) list.Add(new RecentServer { Address = address.Trim(), Name = title });
			}
			return list;
		}

		/// <summary>
		/// "%" is escaped first so the "%" brought in by the other two replacements is not escaped
		/// a second time.
		/// </summary>
		static string Escape(string s) => (s ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("|", "%7C");
		/// <summary>
		/// Markers are undone before "%25", so an escaped literal comes back unchanged: "a%3B" is
		/// saved as "a%253B", and that reads back as "a%3B" rather than "a;".
		/// </summary>
		static string Unescape(string s) => s.Replace("%7C", "|").Replace("%3B", ";").Replace("%25", "%");
	}
}
