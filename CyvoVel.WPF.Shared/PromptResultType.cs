namespace CyvoVel.WPF {
    /// <summary>
    /// Only two outcomes; default(PromptResultType) is OK, so an unset value reads as OK.
    /// </summary>
    public enum PromptResultType {
        OK,
        CANCEL,
        // The same two outcomes under the names other callers use.
        Ok = OK,
        Cancel = CANCEL,
        CANCELED = CANCEL
    }
}
