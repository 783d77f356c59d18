using Dapper;
using System;
using System.Data;

namespace LanriRa.Models.DBFunc
{
    /// <summary>
    /// Writes a Guid as its string form, e.g. "0f8fad5b-d9cb-469f-a165-70867728950e", into a TEXT
    /// column. Reading accepts that text, or the 16 raw bytes SQLite hands back for a blob.
    /// </summary>
    public class SQLiteGuidTypeHandler : SqlMapper.TypeHandler<Guid>
    {
        public override void SetValue(IDbDataParameter parameter, Guid value)
        {
            parameter.DbType = DbType.String;
            parameter.Value = value.ToString();
        }

        public override Guid Parse(object value)
        {
            if (value is byte[] bytes)
                return new Guid(bytes);
            return Guid.Parse(value.ToString());
        }
    }
}
