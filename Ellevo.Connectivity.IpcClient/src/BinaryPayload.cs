/*
 * Holds a tabular result as a flat array of field values with row and column counts, and reports
 * itself through the binary branch of Payload.Match.
 */
using System;

namespace Ellevo.Connectivity.IpcClient
{
    public sealed class BinaryPayload : Payload
    {
       public int Rows { get; }
       public int Columns { get; }
       public readonly FieldValue[] Data;
       public readonly string[] ColumnNames;

       /// <summary>
       /// Leaves ColumnNames null.
       /// </summary>
       internal BinaryPayload(int rows, int columns, FieldValue[] data)
       {
           Rows = rows;
           Columns = columns;
           Data = data;
       }

       internal BinaryPayload(int rows, int columns, FieldValue[] data ,string[] columnNames)
       {
           Rows = rows;
           Columns = columns;
           Data = data;
           ColumnNames = columnNames;
       }

       /// <summary>
       /// Calls only the binary action; the json action is ignored.
       /// </summary>
       void Payload.Match(Action<BinaryPayload> binary, Action<JsonPayload> json)
       {
           binary(this);
       }
    }
}
