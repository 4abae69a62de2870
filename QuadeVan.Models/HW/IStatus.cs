namespace QuadeVan.Models.HW
{
    /// <summary>
    /// A decoded status block of a lock, knob or fob.
    /// </summary>
    public interface IStatus
    {
    }
}
