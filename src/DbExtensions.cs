/*
 * Builds a typed list from a DataTable by creating one T per row and copying each cell into the
 * public property whose name equals the column name, using reflection. Columns with no matching
 * property, and properties with no matching column, are ignored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace RenvaRel
{
    public static class DbExtensions
    {
        public static List<T> ToListCollection<T>(this DataTable dt)
        {
            List<T> data = new List<T>();
            Type type = typeof(T);
            PropertyInfo[] props = type.GetProperties();
            List<DataColumn> columns = dt.Columns.Cast<DataColumn>().ToList();
            foreach (DataRow row in dt.Rows)
            {
                // T needs a public parameterless constructor.
                T t = (T)Activator.CreateInstance(type);
                foreach (var prop in props)
                {
                    try
                    {
                        // The match is exact and case-sensitive.
                        DataColumn col = columns.Find(c => c.ColumnName == prop.Name);
                        if (col != null)
                        {
                            // DBNull cells are skipped, so that property keeps its default value.
                            if (row[prop.Name] != DBNull.Value)
                            {
                                // A cell whose type does not fit the property type makes SetValue
                                // throw.
                                prop.SetValue(t, row[prop.Name], null);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                data.Add(t);
            }

            return data;
        }
    }
}
