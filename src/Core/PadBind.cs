namespace Core
{

/// <summary>
/// One assignable thing: the button, and whether it needs the one modifier held (`Shift`) or the
/// other (`Alt`). The two never go together.
/// </summary>
public readonly struct PadBind
{
	public readonly PadButton Button;
	public readonly bool Shift;
	public readonly bool Alt;

	public PadBind(PadButton button, bool shift = false, bool alt = false)
	{
		Button = button;
		Shift = shift;
		Alt = alt && !shift; // Shift wins when both are asked for
	}

	/// <summary>
	/// No button and neither modifier.
	/// </summary>
	public static readonly PadBind None = new PadBind(PadButton.None);
}}
