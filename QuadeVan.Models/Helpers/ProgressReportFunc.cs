namespace QuadeVan.Models.Helpers
{
    /// <summary>
    /// Called with the count done so far and the total.
    /// </summary>
    public delegate void ProgressReportFunc(int nSent, int nTotal);
}
