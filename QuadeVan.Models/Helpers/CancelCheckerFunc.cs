namespace QuadeVan.Models.Helpers
{
    /// <summary>
    /// A function that will be called when checking if an operation such as firmware update or EDL operation
    /// has been cancelled or paused by the user.
    /// <br/>
    ///
    /// <p><b>NOTE: Even if maxWaitMillis = 0,<br/> This function should <b>always</b> be called,<br/> Some implementations may use this in a blocking manner,<br/> <i>Waiting</i> for the caller to stop whatever they're doing</b> </p>
    /// 
    /// NOTE: CancelCheckerFunc itself is <b>not guaranteed</b> to throw an exception when the user has cancelled the actor,
    ///     ...Meanwhile, there needs to be a wrapper that forwards the exception from CancelCheckerFunc and throws it in an acceptable way
    ///
    /// </summary>
    /// <param name="maxWaitMillis">
    /// How long to wait for user confirmation before <i>assuming</i> that the operation has been cancelled or has been given the all-clear to continue
    /// <br/>
    /// if maxWaitMillis is 0, then it should be treated as a regular cancellation check, Though still <b>blocking until checked by the user for previous unread cancellation requests</b> , Since it may take <i>some</i> time for the cancellation request to be realized
    /// </param>
    public delegate void CancelCheckerFunc(int maxWaitMillis = 0);
}
