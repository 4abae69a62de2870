namespace QuadeVan.Models.HW
{
    /// <summary>
    /// A decoded configuration block of a lock, knob or fob.
    /// </summary>
    public interface IConfigure
    {
    }
}
