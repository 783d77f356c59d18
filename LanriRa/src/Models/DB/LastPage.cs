/*
 * Maps the LastPage table through Dapper, one row of page, server address, user and connection
 * settings per ID. Its reads mirror those of the other models in these files.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriRa.Models.DB
{
    public class LastPage : LanriRa.Models.DBFunc.CRUDdb<LastPage>
    {
        public int ID { get; set; }
        public string Page { get; set; }
        public int MaxSize { get; set; } = 4194304;
        public bool AutoDownload { get; set; }

        public string IPServer { get; set; }
        public int PortServer { get; set; }
        public int userID { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string secWort { get; set; }
        public Guid ConnectCode { get; set; }
        /// <summary>
        /// secWort starts as an empty string rather than null. As in every model constructor here,
        /// the instance passes itself to set_OBJ.
        /// </summary>
        public LastPage()
        {
            secWort = "";
            set_OBJ(this);
        }
        /// <summary>
        /// Returns null when no row has this ID.
        /// </summary>
        public override LastPage Read(int id)
        {
            return getDB().Query<LastPage>("select * from LastPage where ID=@id", new { id = id }).FirstOrDefault<LastPage>();
        }

        public override List<LastPage> ReadList(int skip, int take)
        {
            // Paging uses LIMIT/OFFSET, so skip 20 with take 10 returns rows 21–30. There is no
            // ORDER BY, so row order is whatever the database gives.
            return getDB().Query<LastPage>("select * from LastPage LIMIT @take OFFSET @skip", new { take = take, skip = skip }).ToList<LastPage>();
        }
    }
}
