/*
 * Parses fixed-modification descriptions that end in a parenthesized site and files each
 * description under every site it names. It then expands those sites into positioned modifications
 * for a peptide sequence. AddRange fills the dictionary and ModificationsForSequence reads it, so
 * descriptions must be added before sequences are queried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MsmsImportExport;
using MascotErrorTolerantSearchMsmsReader.Properties;

namespace MascotErrorTolerantSearchMsmsReader
{
    public class FixedModificationsTable
    {
        /// <summary>
        /// Matches the final parenthesized group: an optional "Protein ", then an optional N-term
        /// or C-term followed by a space or the closing parenthesis, then optional uppercase
        /// letters. "X (Protein N-term)" fills groups 1 and 2, "X (N-term Q)" fills groups 2 and 3,
        /// and "X (STY)" fills only group 3.
        /// </summary>
        private static readonly Regex modificationDescriptionRegex =
            new Regex(@"\((?:(Protein )?([NC]-term)(?:(?=\))| ))?([A-Z]+)?\)$", RegexOptions.Compiled);
        /// <summary>
        /// Each target maps to its descriptions in insertion order; a description that names
        /// several sites appears under several keys.
        /// </summary>
        private readonly Dictionary<FixedModificationTarget, ICollection<string>> table
            = new Dictionary<FixedModificationTarget, ICollection<string>>();

        public void AddRange(IEnumerable<string> modificationDescriptions)
        {
            foreach (var modDescription in modificationDescriptions)
            {
                var match = modificationDescriptionRegex.Match(modDescription);
                if (!match.Success)
                {
                    // Descriptions handled earlier in the same call stay stored when this throws.
                    throw new InvalidOperationException(Resources.ErrorReadingModifications);
                }

                var proteinTerm = match.Groups[1];
                var nCTerm = match.Groups[2];
                var aa = match.Groups[3];
                // Catches "()", which the pattern accepts with every group empty.
                if (!nCTerm.Success && !aa.Success)
                {
                    throw new InvalidOperationException(Resources.ErrorReadingModifications);
                }

                var targets = new List<FixedModificationTarget>();
                if (nCTerm.Success)
                {
                    // Group 2 only ever holds N-term or C-term, so its first letter decides the
                    // terminus.
                    var isNTerm = nCTerm.Value.ToCharArray()[0] == 'N';
                    var fmTarget = proteinTerm.Success
                                       ? (isNTerm ? FixedModificationTarget.ProteinNTerm :
                                                      FixedModificationTarget.ProteinCTerm)
                                       : (isNTerm ? FixedModificationTarget.NTerm :
                                                      FixedModificationTarget.CTerm);
                    targets.Add(fmTarget);
                }
                if (aa.Success)
                {
                    // Adds one side-chain target per letter, so STY yields three, and a repeated
                    // letter adds the description twice under that residue.
                    targets.AddRange(aa.Value.ToCharArray().Select(FixedModificationTarget.ForAminoAcid));
                }

                foreach (var fmTarget in targets)
                {
                    ICollection<string> modList;
                    if (!table.TryGetValue(fmTarget, out modList))
                    {
                        table[fmTarget] = modList = new List<string>();
                    }
                    modList.Add(modDescription);
                }
            }
        }

        /// <summary>
        /// Positions follow the residue index: N-terminal targets get -1, residue i gets i, and
        /// C-terminal targets get the sequence length. For PEPTIDE with an E entry, positions 1 and
        /// 6 are produced. Protein-terminal entries sit outside their peptide-terminal
        /// counterparts.
        /// </summary>
        public IEnumerable<PeptideModification> ModificationsForSequence(string sequence, bool isProteinNTerm, bool isProteinCTerm)
        {
            var result = new List<PeptideModification>();
            if (isProteinNTerm)
            {
                result.AddRange(ModificationsForTarget(FixedModificationTarget.ProteinNTerm, -1));
            }
            result.AddRange(ModificationsForTarget(FixedModificationTarget.NTerm, -1));
            for (var i = 0; i < sequence.Length; ++i)
            {
                var aminoAcid = sequence[i];
                result.AddRange(ModificationsForTarget(FixedModificationTarget.ForAminoAcid(aminoAcid), i));
            }
            result.AddRange(ModificationsForTarget(FixedModificationTarget.CTerm, sequence.Length));
            if (isProteinCTerm)
            {
                result.AddRange(ModificationsForTarget(FixedModificationTarget.ProteinCTerm, sequence.Length));
            }

            return result;
        }

        private IEnumerable<PeptideModification> ModificationsForTarget(
            FixedModificationTarget target, int position)
        {
            ICollection<string> mods;
            if (!table.TryGetValue(target, out mods))
            {
                // A target with no entry yields nothing; otherwise each stored description becomes
                // one modification at the given position.
                yield break;
            }

            foreach (var mod in mods)
            {
                yield return new PeptideModification(mod, position, null);
            }
        }
    }
}
