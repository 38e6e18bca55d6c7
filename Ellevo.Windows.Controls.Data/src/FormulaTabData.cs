/*
 * Holds the state of one formula tab: metadata such as header, namespace, visibility, description,
 * parent ids and attributes, next to a FormulaEditor that owns the definition text, and raises
 * PropertyChanged for bound UI. A tab is created in one of three ways: from a definition string
 * and auto-named from a shared counter, from an already loaded leaf, or lazily from a symbol plus
 * an async loader that LoadAsync later runs. The UDFLeaf property converts in both directions
 * between the tab and a leaf, and setting it also marks the tab loaded and drops the loader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using QuadeRex;
using QuadeRex.Diagnostics;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Ellevo.Windows.Controls.Data
{

    public class FormulaTabData : ICloneable, INotifyPropertyChanged, Ellevo.Data.WithSynchronizationStatus
    {
        /// <summary>
        /// Starts as an empty sequence so the UDFLeaf getter and Equals work before any leaf is
        /// assigned; the UDFLeaf setter replaces it with a copied list.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> _attributes = QuadeRex.Collections.EmptyEnumerable<KeyValuePair<string, string>>.Instance;

        private Suid? _parentId;
        private UserDefinedFormulaVisibility? _visibility;
        private string _namespace;
        private string _header;
        private string _description;
        private SynchronizationStatus _status = SynchronizationStatus.Ok;

        private static int _tabCounter;
        /// <summary>
        /// Non-null only for a lazy tab still waiting for its data; it is cleared after a
        /// successful load or a UDFLeaf assignment, which turns IsLazy false.
        /// </summary>
        private Func<Task<UserDefinedFormulaSymbolTreeLeaf>> _lazyFormulaLoader;
        private bool _isLoading;
        private bool _isLoaded;
        private Suid? _originalParentId;

        public bool IsLazy => _lazyFormulaLoader != null;

        public static void ResetTabCounter()
        {
            _tabCounter = 0;
        }

        public FormulaEditor Editor { get; private set; }

        public bool IsLoaded => _isLoaded;

        public bool IsLoading => _isLoading;

        public UserDefinedFormulaSymbolTreeLeaf UDFLeaf
        {
            get
            {
                // A new leaf is built on every read from the current metadata and editor text,
                // with the syntax version fixed at 2.
                var leaf = new UserDefinedFormulaLeaf(_attributes)
                {
                    Definition = Editor.Definition,
                    SyntaxVersion = 2,
                    Symbol = Header,
                    ParentId = this.ParentId,
                    OriginalParentId = this.OriginalParentId,
                    Description = this.Description,
                    Visibility = this.Visibility,
                    Namespace = this.Namespace
                };
                return leaf;
            }
            set
            {
                // Going through the property setters raises change notifications, and the Header
                // setter also pushes the name into the editor.
                Header = value.Symbol;
                Description = value.Description;
                Visibility = value.Visibility;
                Namespace = value.Namespace;
                ParentId = value.ParentId;
                OriginalParentId = value.OriginalParentId;
                _attributes = value.Attributes.ToList();

                // The tab is marked loaded and the loader dropped before the editor opens the
                // formula, so assigning a leaf also completes a pending lazy tab.
                _isLoaded = true;
                _lazyFormulaLoader = null;
                Editor.OpenFormula(value);
                FirePropertyChanged(nameof(IsLoaded));
            }
        }

        public Suid? OriginalParentId
        {
            get => _originalParentId;
            set
            {
                // Unlike the other setters, this one raises PropertyChanged even when the value is
                // unchanged.
                _originalParentId = value;
                FirePropertyChanged(nameof(OriginalParentId));
            }
        }

        public Suid? ParentId
        {
            get => _parentId;
            set
            {
                if (_parentId != value)
                {
                    _parentId = value;
                    FirePropertyChanged(nameof(ParentId));
                }
            }
        }

        public UserDefinedFormulaVisibility? Visibility
        {
            get => _visibility;
            set
            {
                if (_visibility != value)
                {
                    _visibility = value;
                    FirePropertyChanged(nameof(Visibility));
                    // IsPublic is derived from visibility, so its notification is raised along
                    // with it.
                    FirePropertyChanged(nameof(IsPublic));
                }
            }
        }

        /// <summary>
        /// A null visibility counts as not public.
        /// </summary>
        public bool IsPublic => _visibility.HasValue && _visibility.Value == UserDefinedFormulaVisibility.Public;

        public string Namespace
        {
            get => _namespace;
            set
            {
                if (_namespace != value)
                {
                    _namespace = value;
                    FirePropertyChanged(nameof(Namespace));
                }
            }
        }

        public string Header
        {
            get => _header;
            set
            {
                if (_header != value)
                {
                    _header = value;
                    // Keeps the editor's formula name in step with the header whenever an editor
                    // exists.
                    if (Editor != null)
                        Editor.FormulaName = value;
                    FirePropertyChanged(nameof(Header));
                }
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                if (_description != value)
                {
                    _description = value;
                    FirePropertyChanged(nameof(Description));
                }
            }
        }

        public SynchronizationStatus Status
        {
            get => _status;
            private set
            {
                if (_status != value)
                {
                    _status = value;
                    FirePropertyChanged(nameof(Status));
                }
            }
        }

        public string ErrorMessage { get; private set; }


        public FormulaTabData()
            : this((string)null)
        {
        }

        public FormulaTabData(string formulaDefinition)
        {
            Editor = new FormulaEditor();
            // Only a supplied definition is opened and flagged as edited and new; with null, the
            // tab starts with an empty editor.
            if (formulaDefinition != null)
            {
                Editor.OpenFormula(formulaDefinition);
                Editor.IsEdited = true;
                Editor.IsNew = true;
            }
            // For example, with the counter at 0 this gives the header @FORMULA1.
            Header = "@FORMULA" + (++_tabCounter);
            Description = "";
            Visibility = UserDefinedFormulaVisibility.Private;
            Namespace = "";
            _isLoaded = true;
        }

        public FormulaTabData(UserDefinedFormulaSymbolTreeLeaf formulaData)
        {
            // The editor must exist before UDFLeaf is assigned, because its setter calls
            // Editor.OpenFormula.
            Editor = new FormulaEditor();
            this.UDFLeaf = formulaData;
            _isLoaded = true;
        }

        public FormulaTabData(string formulaSymbol, Func<Task<UserDefinedFormulaSymbolTreeLeaf>> formulaDataLoader)
        {
            formulaSymbol.ThrowIfNullOrEmpty(nameof(formulaSymbol));
            Editor = new FormulaEditor();
            _lazyFormulaLoader = formulaDataLoader ?? throw new ArgumentNullException(nameof(formulaDataLoader));
            // If the symbol does not parse, header, namespace, visibility and description stay
            // null until the loader's leaf is applied.
            var udfName = UserDefinedFormulaName.TryParse(formulaSymbol);
            if (udfName != null)
            {
                Header = formulaSymbol;
                Namespace = udfName.Value.Namespace;
                // Visibility comes from the namespace when it can be determined; otherwise the tab
                // falls back to Private.
                var visibility = FormulaUtilities.VisibilityFromNamespace(Namespace);
                if (visibility.HasValue)
                {
                    Visibility = (UserDefinedFormulaVisibility)visibility.Value;
                }
                else
                {
                    Visibility = UserDefinedFormulaVisibility.Private;
                }
                Description = "";
            }
            // The tab stays unloaded until LoadAsync succeeds or a leaf is assigned.
            _isLoaded = false;
        }

        public async Task LoadAsync()
        {
            // Returns immediately for loaded tabs, for tabs with a load already in progress, and
            // for non-lazy tabs, so the loader runs at most once per successful load.
            if (IsLoaded || IsLoading || _lazyFormulaLoader == null)
                return;

            try
            {
                Status = SynchronizationStatus.Working;
                _isLoading = true;
                FirePropertyChanged(nameof(IsLoading));
                UserDefinedFormulaSymbolTreeLeaf formulaData = await _lazyFormulaLoader();
                // A null result still marks the tab loaded, keeping the metadata parsed from the
                // symbol and an empty editor.
                if (formulaData != null)
                {
                    UDFLeaf = formulaData;
                }

                _isLoaded = true;
                _lazyFormulaLoader = null;
                Status = SynchronizationStatus.Ok;
            }
            catch (Exception e)
            {
                // On failure the loader is kept and _isLoaded stays false, so a later LoadAsync
                // call can retry; the exception is rethrown to the caller.
                Status = SynchronizationStatus.Error;
                ErrorMessage = "Error loading formula. Please try again later.";
                TraceExt.TraceError($"Error loading formula '{Header}': {e.Message}");
                throw;
            }
            finally
            {
                // Runs on both success and failure, so bound UI always sees IsLoading end and can
                // re-read IsLoaded.
                _isLoading  = false;
                FirePropertyChanged(nameof(IsLoading));
                FirePropertyChanged(nameof(IsLoaded));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public object Clone()
        {
            // The shallow copy shares reference-typed fields such as the attributes sequence; only
            // the editor is replaced with its own clone.
            if (!(MemberwiseClone() is FormulaTabData result))
                return null;
            result.Editor = Editor.Clone() as FormulaEditor;
            // The clone gets the next counter name; because its editor is already replaced, the
            // Header setter renames the clone's editor, not the original's.
            result.Header = "@FORMULA" + (++_tabCounter);
            result._lazyFormulaLoader = null;
            result._isLoaded = true;
            result._isLoading = false;
            // When the editor is not showing templates, the copy is flagged as a new formula.
            if (!result.Editor.ShowTemplates)
            {
                result.Editor.IsNew = true;
            }
            return result;
        }

        public override bool Equals(object obj)
        {
            return obj is FormulaTabData other 
                   && Equals(other);
        }

        public override int GetHashCode()
        {
            // Uses the header and visibility, both of which Equals compares, so equal tabs hash
            // alike.
            return HashCodeUtils.Combine(_header.GetHashCode(), Visibility.GetHashCode());
        }

        public bool Equals(FormulaTabData other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (other == null)
                return false;
#pragma warning disable MA0139 // Calling .Equals with null parameter is fine for nullable properties
            // Compares only metadata, with attributes compared in order; editor text and load
            // state are ignored.
            return _parentId.Equals(other._parentId) &&
                   _attributes.SequenceEqual(other._attributes) &&
                   _description == other._description &&
                   _header == other._header &&
                   _namespace == other._namespace &&
                   _visibility.Equals(other._visibility) &&
                   _originalParentId.Equals(other._originalParentId);
#pragma warning restore MA0139 // Restore Calling .Equals with null parameter is fine for nullable properties
        }
    }
}
