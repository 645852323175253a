/*
 * Rebuilds the connect form's row list from the form's current values whenever Build runs. The
 * rows depend on the page, on whether a server is already fixed, on the join and host options, and
 * on Busy. Back always comes last, and the focus is moved back onto a row that exists and is
 * enabled.
 */
using System.Globalization;

namespace UI.Pixel
{
	public sealed partial class ConnectForm
	{
		/// <summary>Makes the rows of the page showing afresh from the form's values, keeping the
		/// focus on an enabled row. The join page: the name, how to join and where, the key, the
		/// password, asking to be GM, the recent servers and Join; the host page: the name, how to
		/// host, the port, the players, the game's own start choices and Host; Back on both.
		/// </summary>
		public void Build()
		{
			// Every call starts from an empty list, so the rows come out in exactly the order they
			// are added below.
			_rows.Clear();
			// With SteamNames the name is a fixed row and the typed Name is not offered for
			// editing.
			if (SteamNames) Add(FormRowId.Name, FormRowKind.Fixed, "Name", "Your Steam name", "The others see your Steam name.");
			else AddText(FormRowId.Name, "Name", Name, "What the others see you called, 1 to 24 letters.");
			if (Page == ConnectPage.Join)
			{
				if (Server != null)
					Add(FormRowId.Address, FormRowKind.Fixed, "Server", Server.Shown, "The server this game plays on.");
				else
				{
					// The Join by choice shows only when the options leave the way open to pick;
					// otherwise JoinBy keeps its value and only the matching field follows.
					if (Options.Join == Modes.JoinWays.Pick)
						Add(FormRowId.JoinBy, FormRowKind.Choice, "Join by", JoinBy == JoinBy.Code ? "Join code" : "Address",
							"By the host's address, or by the join code the host was given.");
					if (JoinBy == JoinBy.Code) AddText(FormRowId.Code, "Join code", Code, "The code the host gave you.");
					else AddText(FormRowId.Address, "Address", Address, "The host's address, and its port after a colon.");
				}
				AddText(FormRowId.Key, "Key", Key, "The key that signs you in there; left empty, this computer's own.");
				AddText(FormRowId.Password, "Password", Password, "The game's password, if it has one.");
				Add(FormRowId.AskGm, FormRowKind.Toggle, "Ask to be GM", AskGm ? "Yes" : "No", "Ask the server to make you its game master.");
				// The last row is the toggle just added; WithOn sets its On flag from AskGm and
				// the result is stored back in the same place.
				_rows[_rows.Count - 1] = WithOn(_rows[_rows.Count - 1], AskGm);
				// Recent servers are listed only when joining by address to a server not fixed in
				// advance; each row's Index is its position in Recent, and none is enabled while
				// Busy.
				if (Server == null && JoinBy == JoinBy.Address)
				{
					for (int i = 0; i < Recent.Count; i++)
					{
						RecentServer r = Recent[i];
						_rows.Add(new FormRow
						{
							Id = FormRowId.Recent, Kind = FormRowKind.Recent, Index = i, Enabled = !Busy,
							Label = string.IsNullOrEmpty(r.Name) ? "Recent" : r.Name, Value = r.Address,
							Note = "Join " + r.Address + " again."
						});
					}
				}
				// While Busy the button reads Joining... and is not enabled.
				Add(FormRowId.Join, FormRowKind.Button, Busy ? "Joining..." : "Join", null, "Join the game.", !Busy);
			}
			else
			{
				if (Options.Host == Modes.HostWays.Choose)
					Add(FormRowId.HostBy, FormRowKind.Choice, "Host by", HostBy == HostBy.Direct ? "Direct" : "Relay",
						"Through the relay, with a join code to hand out; or direct, on a port of this computer.");
				// The port field appears only for direct hosting, and only when the options fix no
				// port (a Port of 0).
				if (HostBy == HostBy.Direct && Options.Port == 0)
					AddText(FormRowId.Port, "Port", Port, PortReason);
				// Players gets a stepper only when the options set no count, that is zero or less.
				if (Options.Players <= 0)
					Add(FormRowId.Players, FormRowKind.Stepper, "Players", Players.ToString(CultureInfo.InvariantCulture),
						"How many may play, " + MinPlayers.ToString(CultureInfo.InvariantCulture) + " to " + MaxPlayers.ToString(CultureInfo.InvariantCulture) + ".");
				// Each host choice shows its Shown text at Picked; a note is used only when Notes
				// exists and reaches that index, so a Notes array shorter than Shown leaves the
				// later picks without a note.
				for (int i = 0; i < Choices.Count; i++)
				{
					Modes.HostChoice c = Choices[i];
					_rows.Add(new FormRow
					{
						Id = FormRowId.HostChoice, Kind = FormRowKind.Choice, Index = i, Enabled = true,
						Label = c.Label, Value = c.Shown[c.Picked],
						Note = c.Notes != null && c.Picked < c.Notes.Length ? c.Notes[c.Picked] : null
					});
				}
				Add(FormRowId.Host, FormRowKind.Button, Busy ? "Starting..." : "Host", null, "Start the game here.", !Busy);
			}
			Add(FormRowId.Back, FormRowKind.Button, "Back", null, "Back to the menu.");
			// Focus is first cut down to the last row, and then Settle picks the enabled row it
			// lands on; with focus 9 on a page of 7 rows it starts from 6.
			Focus = MenuFocus.Settle(System.Math.Min(Focus, _rows.Count - 1), _rows.Count, i => _rows[i].Enabled);
		}

		/// <summary>
		/// Sets On on the given row and returns the row, so the caller can put it back into the
		/// list.
		/// </summary>
		static FormRow WithOn(FormRow row, bool on)
		{
			row.On = on;
			return row;
		}
	}
}
