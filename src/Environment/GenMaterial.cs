namespace Environment
{
    /// <summary>What a pile is made of, for the sound and marks a blow on it gives.</summary>
    public enum GenMaterial
    {
        Wood,
        Earth,
        Stone,
        Metal,
        Cloth
    }
}
