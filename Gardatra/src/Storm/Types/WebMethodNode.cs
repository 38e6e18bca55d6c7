/*
 * Record describing a web method: a fixed name and last-run output, plus two configuration blocks
 * that can be replaced. Ordering goes to an external comparer unless both references are
 * identical. Structural hashing folds the fields into one value while spending a node budget
 * shared with the caller.
 */
namespace Storm.Types
{
  using System;
  using Microsoft.FSharp.Core;
  using Microsoft.FSharp.Primitives;
  using Microsoft.FSharp.Collections;
  using Microsoft;
  using Microsoft.FSharp.Control;
  using ad.Ui;
  using ad.Type;
  using System.Web.Services.Description;
  using ad.Types;
  using Storm.Types.Configuration;
  using System.Windows.Forms;

  [CompilationMapping(SourceLevelConstruct.RecordType)]
      [Serializable()] public sealed class WebMethodNode : IComparable, IStructuralHash{
        internal string _Name;

  		[CompilationMapping(SourceLevelConstruct.Field, 0)]
  		public string Name {
  			get { return this._Name; }
  		}

        /// <summary>
        /// MiscConfig and WebServiceConfig can be reassigned after construction, which changes the
        /// structural hash of the same instance.
        /// </summary>
        public MiscConfigItems _MiscConfig;
  		[CompilationMapping(SourceLevelConstruct.Field, 1)]
  		public MiscConfigItems MiscConfig {
  			get { return this._MiscConfig; }
  			set { this._MiscConfig = value; }
  		}

        public WsConfigItems _WebServiceConfig;
  		[CompilationMapping(SourceLevelConstruct.Field, 2)]
  		public WsConfigItems WebServiceConfig {
  			get { return this._WebServiceConfig; }
  			set { this._WebServiceConfig = value; }
  		}

        internal LastOutput _LastRunsParameters;
  		[CompilationMapping(SourceLevelConstruct.Field, 3)]
  		public LastOutput LastRunsParameters {
  			get { return this._LastRunsParameters; }
  		}

        /// <summary>
        /// The cast throws InvalidCastException when obj is a non-null object that is not a
        /// WebMethodNode.
        /// </summary>
        public int CompareTo(object obj)
  		{
  			return this.CompareTo((WebMethodNode) obj);
  		}

  		public WebMethodNode(string _Name, MiscConfigItems _MiscConfig, WsConfigItems _WebServiceConfig, LastOutput _LastRunsParameters)
  		{
  			this._Name = _Name;
  			this._MiscConfig = _MiscConfig;
  			this._WebServiceConfig = _WebServiceConfig;
  			this._LastRunsParameters = _LastRunsParameters;
  		}
        public int CompareTo(WebMethodNode obj)
        {
             return ((this == obj) ? 0 : ad.Type.iwebsvc.compareWebMethodNodes(this, obj));
        }

  		/// <summary>
  		/// Fields are folded in reverse declaration order, LastRunsParameters first and Name last.
  		/// Each step computes fieldHash + 2 * previous. Hashing stops as soon as the budget reaches
  		/// zero, so a small budget covers only the leading fields. For example, an entry budget of
  		/// 1 drops to 0 and returns 0 without touching any field.
  		/// </summary>
  		public int GetStructuralHashCode(ref int nRemainingNodes)
  		{
  			int num = 0;
  			nRemainingNodes--;
  			if (nRemainingNodes != 0)
  			{
  				num = this.LastRunsParameters.GetStructuralHashCode(ref nRemainingNodes) + (num << 1);
  				if (nRemainingNodes != 0)
  				{
  					num = this.WebServiceConfig.GetStructuralHashCode(ref nRemainingNodes) + (num << 1);
  					if (nRemainingNodes != 0)
  					{
  						num = this.MiscConfig.GetStructuralHashCode(ref nRemainingNodes) + (num << 1);
  						if (nRemainingNodes != 0)
  						{
  							string name = this.Name;
  							int nameHash;
  							// Through this alias the decrement below also reduces the caller's
  							// budget. A null Name hashes to 0 and spends nothing.
  							ref int remaining = ref nRemainingNodes;
  							if (name != null)
  							{
  								remaining--;
  								nameHash = name.GetHashCode();
  							}
  							else
  							{
  								nameHash = 0;
  							}
  							return nameHash + (num << 1);
  						}
  						return num;
  					}
  					return num;
  				}
  				return num;
  			}
  			return num;
  		}
  	}
}
