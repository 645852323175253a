namespace Interaction
{
    /// <summary>
    /// An interactable that asks the server for its own use when pressed online, so the item
    /// requests answer it Here whatever is registered for its type.
    /// </summary>
    public interface IRequestsItself
    {
    }
}
