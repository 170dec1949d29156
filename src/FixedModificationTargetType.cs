namespace MascotErrorTolerantSearchMsmsReader
{
    /// <summary>
    /// The kind of place a fixed modification applies to.
    /// </summary>
    public enum FixedModificationTargetType
    {
        NTerm,
        CTerm,
        ProteinNTerm,
        ProteinCTerm,
        SideChain
    }
}
