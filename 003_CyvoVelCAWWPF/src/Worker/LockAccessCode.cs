namespace CyvoVel.CAW.WPF.Worker
{
    /// <summary>
    /// Names which credential set, current or server, applies to a lock, or that none does.
    /// </summary>
    internal enum LockAccessCode
    {
        CurrentAccessCode,
        ServerAccessCode,
        NoAccessCode
    }
}
