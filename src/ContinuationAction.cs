namespace MascotErrorTolerantSearchMsmsReader
{
    /// <summary>
    /// What the user chooses to do when chosen files lack query titles.
    /// </summary>
    public enum ContinuationAction
    {
        ContinueAnyway,
        ChooseOtherFiles,
        Cancel
    }
}
