/*
 * Declares the two date fields that futures bars add, expiration date and display date, as custom
 * fields of date type.
 */
using System;
using QuadeRex;
using Ellevo.Data;
using Ellevo.Data.TorriRix;

namespace Ellevo.Data.TorriRix
{
    public static class FutureFields
    {
        public static readonly Field<Nullable<Date>> ExpirationDate = new CustomField<Nullable<Date>>("ExpirationDate", FieldDataType.Date);
        public static readonly Field<Nullable<Date>> DisplayDate = new CustomField<Nullable<Date>>("DisplayDate", FieldDataType.Date);
    }
}
