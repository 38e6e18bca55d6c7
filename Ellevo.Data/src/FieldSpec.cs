using QuadeRex;
using System;

namespace Ellevo.Data
{
    /// <summary>
    /// Provides a <see cref="FieldRole"/> and a role group name for a field.
    /// </summary>
    /// <remarks>
    /// Description about role groups can be found in <see cref="RoleGroup"/>.
    /// </remarks>
    /// <seealso cref="WithFieldRole"/>
    public readonly struct FieldSpec : WithFieldRole, IEquatable<FieldSpec>
    {
        /// <summary>
        /// Key of the field. Must be unique for a given data-source.
        /// </summary>
        public string Key => _key;

        /// <summary>
        /// Name of the field. Not required to be unique for a given data-source. For example three "bid" fields named level-1,
        /// level-2 and level-3.
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Description of the field. For descriptions to be used directly in a GUI, the length of the description must be
        /// limited to a few characters.
        /// </summary>
        /// <seealso cref="FieldAttribute.Description"/>
        public string Description => _description;

        /// <summary>
        /// To specify prices.
        /// </summary>
        public FieldPrimaryStatus PrimaryStatus => (FieldPrimaryStatus)GetStorePortion(__primaryStatusOffset, __primaryStatusMask);

        /// <summary>
        /// If a <see cref="PrimaryStatus"/> is <see cref="FieldPrimaryStatus.CoreBid"/>,
        /// <see cref="FieldPrimaryStatus.CoreAsk"/> or
        /// <see cref="FieldPrimaryStatus.CoreTrade"/>, then name of data subscription, if
        /// subscribe via a group (e.g., level-2 or extended).
        /// </summary>
        public string SubscriptionGroup => _subscriptionGroup;

        /// <summary>
        /// To distinguish fields with the same <see cref="WithFieldRole"/> that are to be grouped together for a role. For an
        /// example, multi-volume charts where more than one volume is desired. For using <see cref="FieldRole"/>s for any
        /// fields, this must be set and unique for the field-role. For <see cref="FieldRole.None"/>, this must always be a empty
        /// string.
        /// </summary>
        /// <example>
        /// Consider two volume fields with <see cref="WithFieldRole.Role"/> to be <see cref="FieldRole.Volume"/> then multi-volume
        /// charts will not work as the visualization consider those fields to be exclusive. To specify more than one volume
        /// field, <see cref="RoleGroup"/> string must be filled out with some string, the only requirement is that it is consistent
        /// across all volume fields that are to be grouped together. For example, consider a volume chart that can show 5 levels
        /// of volume information from a data source, if all those 5 volume fields are to be displayed in a multi-volume chart,
        /// then all volume fields must specify <see cref="RoleGroup"/> to be the same, say "exchange-volume". As a result,
        /// visualization is guaranteed that these fields are a distinct set of fields with the same role. In such a scenario, if
        /// <see cref="RoleGroup"/> is not used, then volume chart would have assumed those fields are to be used for specifying
        /// alternative volume values. Similalry, true-range and average-true-range fields in a true-range study.
        /// </example>
        public string RoleGroup => _roleGroup;

        /// <summary>
        /// Weight field key if the <see cref="AggregationMethod"/> is <see cref="FieldAggregationMethod.Weighted"/>.
        /// </summary>
        public string WeightFieldKey => _weightFieldKey;

        private readonly string _key;
        private readonly string _name;
        private readonly string _description;
        private readonly string _subscriptionGroup;
        private readonly string _roleGroup;
        private readonly string _weightFieldKey;

        private readonly uint _flagsStore;

        private const int __valueTypeOffset = 0;
        private const int __valueTypeMask = 0b_0000_0000_0011_1111;

        private const int __aggrMethodOffset = 6;
        private const int __aggrMethodMask = 0b_0000_0001_1111;

        private const int __isSimulatedBit = 1 << 11;

        private const int __queryTypeOffset = 12;
        private const int __queryTypeMask = 0b_1111_1111;

        private const int __primaryStatusOffset = 20;
        private const int __primaryStatusMask = 0b_0011_1111;

        private const int __fieldRoleOffset = 26;
        private const int __fieldRoleMask = 0b_0011_1111;

        /// <summary>
        /// Constructs the field-specification.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="name">Name (can be non-unique).</param>
        /// <param name="description">Description. If <see langword="null" /> then name is used.</param>
        /// <param name="valueType">Value-type.</param>
        /// <param name="subscriptionGroup">Subscription-group (used by TraderAPI like transports).</param>
        /// <param name="aggregationMethod">Aggregation method.</param>
        /// <param name="fieldRole">Field role.</param>
        /// <param name="roleGroup">Role-group name.</param>
        /// <param name="weightFieldKey">Weight-field key.</param>
        /// <inheritdoc cref="FieldSpec" />
        /// <param name="queryTypes" />
        /// <param name="primaryStatus" />
        /// <param name="isSimulated">Set this to <see langword="true" /> to specify that this is a simulated field.</param>
        public FieldSpec(
            string key,
            string name,
            string description,
            FieldValueType valueType,
            string subscriptionGroup = null,
            FieldAggregationMethod aggregationMethod = FieldAggregationMethod.None,
            FieldRole fieldRole = FieldRole.None,
            string roleGroup = null,
            string weightFieldKey = null,
            FieldQueryTypeSupport queryTypes = FieldQueryTypeSupport.None,
            FieldPrimaryStatus primaryStatus = FieldPrimaryStatus.None,
            bool isSimulated = false)
        {
            _key = key ?? throw new ArgumentNullException(nameof(key));
            _name = name ?? key ?? throw new ArgumentNullException(nameof(name));
            _description = description ?? Name ?? throw new ArgumentNullException(nameof(description));
            _subscriptionGroup = subscriptionGroup;
            _roleGroup = roleGroup;
            _weightFieldKey = weightFieldKey;

            _flagsStore =
                ((uint)valueType << __valueTypeOffset) |
                ((uint)aggregationMethod << __aggrMethodOffset) |
                ((uint)queryTypes << __queryTypeOffset) |
                ((uint)primaryStatus << __primaryStatusOffset) |
                ((uint)fieldRole << __fieldRoleOffset);

            if (isSimulated)
            {
                _flagsStore |= __isSimulatedBit;
            }
        }

        private long GetStorePortion(int offset, int mask)
        {
            return ((_flagsStore >> offset) & mask);
        }

        /// <summary>
        /// Returns the type of the value of a <see cref="Field"/>.
        /// </summary>
        public FieldValueType ValueType => (FieldValueType)GetStorePortion(__valueTypeOffset, __valueTypeMask);

        /// <summary>
        /// Returns the method required to aggregate the <see cref="Field"/> value. <see cref="FieldAggregationMethod.None" />
        /// if no aggregation shall be performed (e.g., to provide the user with a choice of <see cref="FieldAggregationMethod"/>s).
        /// </summary>
        public FieldAggregationMethod AggregationMethod => (FieldAggregationMethod)GetStorePortion(__aggrMethodOffset, __aggrMethodMask);

        /// <summary>
        /// Gets the query-types supported for a <see cref="Field" />.
        /// </summary>
        public FieldQueryTypeSupport QueryTypes => (FieldQueryTypeSupport)GetStorePortion(__queryTypeOffset, __queryTypeMask);

        /// <summary>
        /// <see langword="true" /> if <paramref name="queryType" /> is supported.
        /// </summary>
        /// <param name="queryType">Query-type.</param>
        /// <returns>
        /// <see langword="true" /> if <paramref name="queryType" /> is supported.
        /// </returns>
        public bool IsSupportedFor(FieldQueryTypeSupport queryType) =>
            (queryType != FieldQueryTypeSupport.None) && ((QueryTypes & queryType) == queryType);

        /// <summary>
        /// <see langword="true" /> if <paramref name="primaryStatus" /> is supported.
        /// </summary>
        /// <param name="primaryStatus">Primary status.</param>
        /// <returns>
        /// <see langword="true" /> if <paramref name="primaryStatus" /> is supported.
        /// </returns>
        public bool IsPrimaryFor(FieldPrimaryStatus primaryStatus) =>
            (primaryStatus != FieldPrimaryStatus.None) && ((PrimaryStatus & primaryStatus) == primaryStatus);

        /// <inheritdoc cref="WithFieldRole.Role" />
        public FieldRole Role => (FieldRole)GetStorePortion(__fieldRoleOffset, __fieldRoleMask);

        /// <summary>
        /// <see langword="true" /> if <paramref name="role" /> is specified and <paramref name="roleGroup" /> matches.
        /// </summary>
        /// <param name="roleGroup">Wanted role-group.</param>
        /// <param name="role">Wanted role.</param>
        /// <returns>
        /// <see langword="true" /> if <paramref name="role" /> is specified and <paramref name="roleGroup" /> matches.
        /// </returns>
        public bool IsInRole(
            string roleGroup,
            FieldRole role) =>
            role == Role && string.Equals(roleGroup, RoleGroup);

        /// <summary>
        /// Determines if the field is simulated.
        /// </summary>
        /// <remarks>
        /// Simulated fields are those that are not provided by the underlying data source.
        /// </remarks>
        /// <seealso cref="Core.Data.FieldMakerJob.Simulate" />
        public bool IsSimulated => (_flagsStore & __isSimulatedBit) != 0;

        /// <inheritdoc />
        public override bool Equals(object obj) => obj is FieldSpec other && Equals(other);

        bool IEquatable<FieldSpec>.Equals(FieldSpec other) => Equals(other);

        /// <summary>
        /// <see langword="true" /> if not initialized.
        /// </summary>
        public bool IsDefault => Key == null;

        /// <inheritdoc cref="IEquatable{T}.Equals(T)" />
        public bool Equals(in FieldSpec other) =>
            string.Equals(Key, other.Key) &&
            _flagsStore == other._flagsStore &&
            string.Equals(Name, other.Name) &&
            string.Equals(Description, other.Description) &&
            string.Equals(SubscriptionGroup, other.SubscriptionGroup) &&
            string.Equals(RoleGroup, other.RoleGroup) &&
            string.Equals(WeightFieldKey, other.WeightFieldKey);

        /// <inheritdoc />
        public override int GetHashCode() => Key?.GetHashCode() ?? 0;

        /// <inheritdoc />
        public override string ToString() => $"{Key} ({Name}|{ValueType})";

        /// <inheritdoc cref="IEquatable{T}.Equals(T)" />
        public static bool operator ==(FieldSpec x, FieldSpec y) => x.Equals(y);

        /// <inheritdoc cref="IEquatable{T}.Equals(T)" />
        public static bool operator !=(FieldSpec x, FieldSpec y) => !x.Equals(y);
    }
}
