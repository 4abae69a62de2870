namespace CyvoVel.WPF {
    /// <summary>
    /// Only two outcomes; default(PromptResultType) is OK, so an unset value reads as OK.
    /// </summary>
    public enum PromptResultType {
        OK,
        CANCEL
    }
}
