namespace CyvoVel.CAW.WPF.Worker
{
    /// <summary>
    /// Names which credential set, current or server, applies to a lock, that none does, or
    /// that the server set failed.
    /// </summary>
    internal enum LockAccessCode
    {
        CurrentAccessCode,
        ServerAccessCode,
        NoAccessCode,
        Failed
    }
}
