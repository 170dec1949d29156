/*
 * Identifies what a fixed modification attaches to: a peptide terminus, a protein terminus, or the
 * side chain of one amino-acid letter. The four terminal targets are shared static instances, and
 * ForAminoAcid builds side-chain targets. Equality and hashing compare target type and letter, so
 * separately built instances can act as the same dictionary key.
 */
namespace MascotErrorTolerantSearchMsmsReader
{
    public class FixedModificationTarget
    {
        private readonly FixedModificationTargetType targetType;
        private readonly char? aminoAcid;

        public static readonly FixedModificationTarget NTerm =
            new FixedModificationTarget(FixedModificationTargetType.NTerm, null);
        public static readonly FixedModificationTarget CTerm =
            new FixedModificationTarget(FixedModificationTargetType.CTerm, null);
        public static readonly FixedModificationTarget ProteinNTerm =
            new FixedModificationTarget(FixedModificationTargetType.ProteinNTerm, null);
        public static readonly FixedModificationTarget ProteinCTerm =
            new FixedModificationTarget(FixedModificationTargetType.ProteinCTerm, null);

        /// <summary>
        /// Protected, so outside derived types instances come only from the static fields and
        /// ForAminoAcid; terminal targets carry a null letter.
        /// </summary>
        protected FixedModificationTarget(FixedModificationTargetType targetType, char? aminoAcid)
        {
            this.targetType = targetType;
            this.aminoAcid = aminoAcid;
        }

        public FixedModificationTargetType TargetType
        {
            get { return targetType; }
        }

        public char? AminoAcid
        {
            get { return aminoAcid; }
        }

        /// <summary>
        /// Returns a new instance on every call, yet two calls with the same letter stay equal
        /// through Equals and GetHashCode.
        /// </summary>
        public static FixedModificationTarget ForAminoAcid(char aminoAcid)
        {
            return new FixedModificationTarget(FixedModificationTargetType.SideChain, aminoAcid);
        }

        public bool Equals(FixedModificationTarget other)
        {
            return other != null && targetType == other.TargetType && aminoAcid == other.AminoAcid;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var fmTarget = obj as FixedModificationTarget;
            return fmTarget != null && Equals(fmTarget);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((int) targetType * 397) ^ aminoAcid.GetHashCode();
            }
        }
    }
}
