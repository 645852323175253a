namespace Modding.Bench.Flow
{
    /// <summary>One pin on the canvas: the node's id, the pin's name and which side it is on.</summary>
    public struct PinRef
    {
        public string Node;
        public string Pin;
        public bool Out;
    }
}
