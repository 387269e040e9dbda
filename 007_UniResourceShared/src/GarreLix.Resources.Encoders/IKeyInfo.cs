namespace GarreLix.Resources.Encoders
{
    /// <summary>
    /// The key an encoder works with.
    /// </summary>
    public interface IKeyInfo
    {
    }
}
