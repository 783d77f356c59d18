/*
 * Maps a model class T to a same-named SQLite table through Dapper, building insert, update and
 * delete SQL from T's public property names. getDB lazily creates one connection per instance. On
 * the first run it copies an embedded nhData.db resource into the application data folder.
 * Single-row operations act on the object stored by set_OBJ, so it must be called before Add,
 * Delete or Edit; the range operations take a list instead. Each operation runs on a thread-pool
 * task and turns any exception into false, or null for Edit, while subclasses supply Read and
 * ReadList.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace LanriRa.Models.DBFunc
{
    public abstract class CRUDdb<T> : JasonModels<T> where T : class, new()
    {
        /// <summary>
        /// Bound as Dapper parameters by Add, Delete and Edit; null until set_OBJ is called.
        /// </summary>
        private T obj { get; set; }
        /// <summary>
        /// Connection cached for this instance and reused by every operation.
        /// </summary>
        private IDbConnection db { get; set; }

        /// <summary>
        /// Recomputed by reflection on each access; column and parameter lists both come from it,
        /// so their orders match.
        /// </summary>
        private List<string> props => readProperties();
        private string NameOBJ => typeof(T).Name;
        private string PropJoin => IEStringJoint(props, ",");
        private string PropJoinAt => IEStringJoint(props, ",", "@");
        private string PropJoinEdit => IEStringJoint(props, ",", "@", "", true);
        /// <summary>
        /// Copies a manifest resource of the executing assembly into memory; name must equal the
        /// resource's full manifest name.
        /// </summary>
        public MemoryStream getByName(string name)
        {

            var _assembly = Assembly.GetExecutingAssembly();
            Stream stream = _assembly.GetManifestResourceStream(name);
            stream.Position = 0;
            MemoryStream memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            stream.Dispose();
            // Rewound so a caller reading the stream starts at the first byte.
            memoryStream.Position = 0;
            return memoryStream;
        }

        public IDbConnection getDB()
        {
            string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "nhData.db");            
            // Seeds the database from the embedded copy only when no file exists, so an existing
            // file is never overwritten.
            if (!File.Exists(dbPath))
            {
                var mem = getByName("nhData.db");
                File.WriteAllBytes(dbPath, mem.ToArray());
            }
            if (db == null)
            {                
                // SqlMapper is static, so this registration affects all Dapper calls in the
                // process, not just this instance.
                AddParser();
                db = new System.Data.SQLite.SQLiteConnection(
                        "Data Source=" + dbPath + ";Version=3;"
                    );
            }
            // A Closed connection is opened and kept open for reuse; a Broken one is disposed and
            // replaced by a new, unopened connection.
            if (db.State == ConnectionState.Closed)
                db.Open();
            else if (db.State == ConnectionState.Broken)
            {
                db.Dispose();
                db = new System.Data.SQLite.SQLiteConnection(
                        "Data Source=" + dbPath + ";Version=3;"
                    );
            }
            return db;
        }

        public void set_OBJ(T _obj)
        {
            obj = _obj;
        }

        public T get_OBJ()
        {
            return obj;
        }
        public virtual async Task<bool> Add(bool isIDnull = false)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var mydb = getDB();
                    string val = $"insert into {NameOBJ} ({PropJoin}) values ({PropJoinAt})";
                    // The @ID placeholder becomes a literal NULL, so the ID column is inserted as
                    // NULL rather than obj's ID value.
                    if (isIDnull)
                        val = val.Replace("@ID", "NULL");
                    mydb.Execute(val, obj);
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }
        public virtual async Task<bool> AddRenge(List<T> obj)
        {
            int count = obj.Count;
            string vals = "";
            // Row i's values are bound under its suffixed names, e.g. @ID_0.
            var param = new DynamicParameters();
            for (int i = 0; i < count; i++)
            {
                vals += ",(" + IEStringJoint(props, ",", "@", $"_{i}") + ") ";
                foreach (var prop in typeof(T).GetProperties())
                    param.Add(prop.Name + $"_{i}", prop.GetValue(obj[i]));
            }
            if (vals.Length == 0)
                return true;
            // Drops the leading comma added before the first row.
            vals = vals.Substring(1, vals.Length - 1);
            return await Task.Run(() =>
            {
                try
                {
                    var mydb = getDB();
                    mydb.Execute($"insert into {NameOBJ} ({PropJoin}) values " + vals, param);
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }
        /// <summary>
        /// Deletes the row whose ID equals obj's ID; matching no row still returns true.
        /// </summary>
        public virtual async Task<bool> Delete()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var mydb = getDB();
                    mydb.Execute($"DELETE from {NameOBJ} where ID=@ID", obj);
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }
        /// <summary>
        /// Runs one delete per item with no transaction, so an exception midway leaves earlier rows
        /// deleted and returns false.
        /// </summary>
        public virtual async Task<bool> DeleteRenge(List<T> obj)
        {
            var count = obj.Count;
            if (count == 0)
                return true;
            return await Task.Run(() =>
            {
                try
                {
                    var mydb = getDB();
                    for (int i = 0; i < count; i++)
                    {
                        var _obj = obj[i];
                        mydb.Execute($"DELETE from {NameOBJ} where ID=@ID", _obj);
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }
        public virtual async Task<bool> DeleteAllTable()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var mydb = getDB();
                    // Removes every row; the table itself stays.
                    mydb.Execute($"delete from {NameOBJ}");
                    return true;
                }
                catch
                {
                    return false;
                }
            });
        }
        /// <summary>
        /// Sets every column, ID included, on the row whose ID matches obj; returns obj on success
        /// even if no row matched.
        /// </summary>
        public virtual async Task<T> Edit()
        {
            return await Task.Run(() =>
            {
                try
                {
                    var mydb = getDB();
                    mydb.Execute($"UPDATE {NameOBJ} set {PropJoinEdit} where ID=@ID", obj);
                    return obj;
                }
                catch
                {
                    return null;
                }
            });
        }

        public abstract T Read(int id);
        public abstract List<T> ReadList(int skip, int take);



        /// <summary>
        /// Needs T's parameterless constructor; returns the same properties as
        /// typeof(T).GetProperties.
        /// </summary>
        private List<string> readProperties()
        {
            var obj = new T();
            return obj.GetType().GetProperties().Select(m => m.Name).ToList();
        }
        private string IEStringJoint(List<string> input, string join, string pre = "", string end = "", bool isEdit = false)
        {

            if (pre != "")
            {
                if (!isEdit) input = input.Select(m => pre + m + end).ToList();
                else
                {
                    string assignments = "";
                    for (int i = 0; i < input.Count; i++)
                    {
                        assignments += "," + input[i] + " = " + pre + input[i];
                    }
                    return assignments.Substring(1, assignments.Length - 1);
                }
            }

            return String.Join(join, input);
        }

        /// <summary>
        /// Registers the Guid handler and removes Dapper's default type maps for Guid and Guid?.
        /// </summary>
        private void AddParser()
        {
            SqlMapper.AddTypeHandler<Guid>(new SQLiteGuidTypeHandler());
            SqlMapper.RemoveTypeMap(typeof(Guid));
            SqlMapper.RemoveTypeMap(typeof(Guid?));
        }

    }
}
