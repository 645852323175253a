/*
 * An exception carrying only a message, handed unchanged to System.Exception; it cannot be
 * subclassed.
 */
namespace Modding
{
	public sealed class ModProblem : System.Exception
	{
		public ModProblem(string message) : base(message)
		{
		}
	}
}
