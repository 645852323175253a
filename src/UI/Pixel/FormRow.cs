namespace UI.Pixel
{
    /// <summary>Which of the connect form's rows a row is.</summary>
    public enum FormRowId
    {
        Name,
        JoinBy,
        Address,
        Code,
        Key,
        Password,
        Recent,
        HostBy,
        Port,
        Players,
        HostChoice,
        AskGm,
        Join,
        Host,
        Back
    }

    /// <summary>How a form row is worked: typed into, turned through its values, stepped, flipped, pressed, or only read.</summary>
    public enum FormRowKind
    {
        Text,
        Choice,
        Toggle,
        Stepper,
        Button,
        Recent,
        Fixed
    }

    /// <summary>What choosing the lit row asks the screen to do.</summary>
    public enum FormAction
    {
        None,
        Edit,
        Join,
        Host,
        Back
    }

    /// <summary>The connect screen's two pages.</summary>
    public enum ConnectPage
    {
        Join,
        Host
    }

    /// <summary>How a game is joined: straight at an address, or by the host's join code through the relay.</summary>
    public enum JoinBy
    {
        Address,
        Code
    }

    /// <summary>How a game is hosted: through the relay, or straight on a port of this machine.</summary>
    public enum HostBy
    {
        Relay,
        Direct
    }

    /// <summary>One row of the connect form as it is drawn and worked.</summary>
    public struct FormRow
    {
        public FormRowId Id;
        public FormRowKind Kind;
        public string Label;
        /// <summary>What the row shows on its right; for a text row, its Line.</summary>
        public string Value;
        /// <summary>The line under the form while the row is lit.</summary>
        public string Note;
        public bool Enabled;
        /// <summary>For a toggle, whether it is ticked.</summary>
        public bool On;
        public TextLine Line;
        /// <summary>For a recent game, which one in ConnectForm.Recent; for a start choice, which one in Choices.</summary>
        public int Index;
    }

    /// <summary>A server joined before, remembered by its address and what it was called.</summary>
    public sealed class RecentServer
    {
        public string Address;
        public string Name;
    }

    /// <summary>Where the connect form keeps what was typed into it between runs.</summary>
    public interface IPrefs
    {
        string Get(string key, string fallback);
        void Set(string key, string value);
    }
}
