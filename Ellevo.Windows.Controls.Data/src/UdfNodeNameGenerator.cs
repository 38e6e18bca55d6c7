/*
 * Formula names are matched without their namespace against stored formulas and against names the
 * instance has already handed out, while folder names are matched only against the parent branch's
 * child folders. The async methods first bring the source up to date, then return null on
 * cancellation or a synchronization error. Callers record each chosen formula name with AddName so
 * later lookups skip it; Reset forgets them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuadeRex.Diagnostics;
using QuadeRex.Text;
using Ellevo.Data;
using Ellevo.Data.TorriRix;
using Ellevo.Windows.Controls;

namespace Ellevo.Windows.Controls.Data
{
    public class UdfNodeNameGenerator
    {
        /// <summary>
        /// Names are held without namespace and compared with the set's default, case-sensitive
        /// comparer.
        /// </summary>
        private readonly HashSet<string> _knownNames;

        public UdfNodeNameGenerator()
        {
            _knownNames = new HashSet<string>();
        }

        /// <summary>
        /// Returns false and leaves the set unchanged when the stripped name is already known.
        /// </summary>
        public bool AddName(string name)
        {
            string sn = FormulaUtilities.StripNamespace(name);
            if (_knownNames.Contains(sn))
                return false;

            _knownNames.Add(sn);
            return true;
        }

        public void Reset()
        {
            _knownNames.Clear();
        }

        public static string FindUniqueFolderNameDirect(UserDefinedFormulaSymbolTreeBranch parentBranch, string namePattern = null)
        {
            if (parentBranch is null)
            {
                throw new ArgumentNullException(nameof(parentBranch));
            }

            string newName = !string.IsNullOrEmpty(namePattern) ? namePattern : "New folder";
            // Only children whose names start with this base can clash, so the query scans just
            // that subset.
            string finderName = FormulaUtilities.RemoveIncrements(newName);
            IEnumerable<string> allSymbols =
                from branch in parentBranch.ChildBranches
                where branch.Name.StartsWith(finderName)
                select branch.Name;

            // The query is lazy and runs again on each pass. Example: with "New folder" and "New
            // folder2" present, the loop yields "New folder3".
            while (allSymbols.Any(symbolName => string.Equals(symbolName, newName)))
            {
                newName = IncrementFormulaName(newName);
            }

            return newName;
        }

        public static async Task<string> FindUniqueFolderName(UserDefinedFormulaSymbolTreeBranch parentBranch, string namePattern = null)
        {
            if (parentBranch is null)
            {
                throw new ArgumentNullException(nameof(parentBranch));
            }

            try
            {
                // Refreshing and then awaiting the branch comes before reading its children, so
                // the scan sees current entries.
                if (parentBranch is WithExplicitRefresh wer)
                {
                    wer.ExplicitRefresh();
                }

                await parentBranch;
                return FindUniqueFolderNameDirect(parentBranch, namePattern);
            }
            catch (OperationCanceledException)
            {
            }
            catch (SynchronizationStatusErrorException ex)
            {
                TraceExt.TraceError(nameof(FormulaBrowser) + "(FindUniqueFolderName)", ex.Message, ex.ToString);
            }

            // Reached only after cancellation or a logged synchronization error, so callers must
            // handle null.
            return null;
        }

        public async Task<string> FindUniqueFormulaName(UserDefinedSymbolsFacet facet, string name, UserDefinedFormulaVisibility? visibility)
        {
            if (facet is null)
            {
                throw new ArgumentNullException(nameof(facet));
            }

            // The stripped base drives the lookup, while newName keeps any trailing number, so
            // "Calc3" is tried as given first.
            string finderName = FormulaUtilities.StripNamespaceAndIncrements(name);
            string newName = FormulaUtilities.StripNamespace(name);
            if (string.IsNullOrEmpty(newName))
            {
                return null;
            }

            IEnumerable<UserDefinedFormulaInfo> fi;
            try
            {
                fi = await facet.FindFormulas(finderName, true);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (SynchronizationStatusErrorException ex)
            {
                TraceExt.TraceError(nameof(FormulaBrowser) + "(FindUniqueFormulaName)", ex.Message, ex.ToString);
                return null;
            }

            // Only stored formulas with the requested visibility count as clashes.
            IEnumerable<string> dbFormulaSymbols =
                from udf in fi
                where udf.Visibility == visibility
                select FormulaUtilities.StripNamespace(udf.Symbol);

            // Prefix filtering ignores case here, but the clash test below uses exact,
            // case-sensitive equality.
            IEnumerable<string> allSymbols =
                from symbolName in dbFormulaSymbols.Concat(_knownNames)
                where symbolName.CaseInsensitiveStartsWith(finderName)
                select symbolName;

            while (allSymbols.Any(symbolName => string.Equals(symbolName, newName)))
            {
                newName = IncrementFormulaName(newName);
            }

            return newName;
        }

        /// <summary>
        /// The lazy first group leaves every trailing digit to the second, so "Calc" becomes
        /// "Calc2" and "Calc9" becomes "Calc10". An all-digit "12" splits as "1" and "2", giving
        /// "13". Empty input fails the match and gives "2". A digit run too large for int makes
        /// int.Parse throw.
        /// </summary>
        private static string IncrementFormulaName(string str)
        {
            str = str.Trim();
            int number = 1;

            const string pattern = @"^(.+?)([0-9]+)?$";
            Match m = Regex.Match(str, pattern);
            if (m.Success)
            {
                str = m.Groups[1].Value;
                string numberText = m.Groups[2].Value;
                if (numberText != "")
                {
                    number = int.Parse(numberText);
                }
            }

            number += 1;

            return $"{str}{number}";
        }
    }
}
