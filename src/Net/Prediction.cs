namespace Net
{
    /// <summary>
    /// What a client shows at once for a request, before the world process answers: applied at
    /// send, reverted on a denial, and settled once the world shows what it claimed.
    /// </summary>
    public abstract class Prediction
    {
        /// <summary>Seconds it waits for an answer, and after a grant for its observation, before it gives up.</summary>
        public double Expires = 3.0;

        public abstract void Apply();
        public abstract void Revert();

        /// <summary>The world now shows what was predicted; by default a grant is enough.</summary>
        public virtual bool Observed() => true;
    }
}
