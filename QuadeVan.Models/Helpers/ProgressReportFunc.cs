namespace QuadeVan.Models.Helpers
{
    /// <summary>
    /// Called with the count done so far and the total; nothing here checks that nSent stays within
    /// nTotal or that nTotal is nonzero.
    /// </summary>
    public delegate void ProgressReportFunc(int nSent, int nTotal);
}
