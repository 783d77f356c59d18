/*
 * Maps a row of the Message table to an object through Dapper, on top of the shared CRUD base.
 * Reads find one message by its Guid, a page of all messages newest first, or the rows waiting for
 * one user: those it received still marked as messages and those it sent marked as deliveries.
 */
using CommunicationLib.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CDisplayName = System.ComponentModel.DisplayNameAttribute;
namespace LanriRa.Models.DB
{
    public class Message : LanriRa.Models.DBFunc.CRUDdb<Message>
    {
        public Message()
        {
            set_OBJ(this);
        }
        public Guid ID { get; set; }
        [CDisplayName("Message")] public byte[] DataCore { get; set; }
        [CDisplayName("Type of Message")] public dataType dataType { get; set; }
        [CDisplayName("Sender of Message")] public int fk_person_sender_id { get; set; }
        [CDisplayName("Reciever of Message")] public int fk_person_reciever_id { get; set; }
        [CDisplayName("Send time of Message")] public DateTime RecieveTime { get; set; }
        [CDisplayName("Is user have this Message?")] public DeliveryType isDeliverd { get; set; }
        [CDisplayName("What should to Send?")] public NewChanges Changes { get; set; }

        public override Message Read(int id)
        {
            return null;
        }
        public async Task<Message> ReadCode(Guid id)
        {
            return await Task.Run(() =>
            {
                // Runs the synchronous query on the thread pool and gives null when no row has
                // that ID.
                return getDB().Query<Message>("select * from Message where ID=@id", new { id = id }).FirstOrDefault<Message>();
            });
        }
        public override List<Message> ReadList(int skip, int take)
        {
            // OFFSET skips the newest rows, so skip 20 with take 10 returns the 21st to 30th
            // newest.
            return getDB().Query<Message>("select * from Message ORDER BY [RecieveTime] desc LIMIT @take OFFSET @skip", new { take = take, skip = skip }).ToList<Message>();
        }
        public async Task<List<Message>> ReadWithTo(int userid)
        {
            var meses = new List<Message>();
            var db = getDB();
            // The enum is written into the SQL as its number, and only userid is a parameter. The
            // results of both queries are appended in that order, not sorted by time.
            meses.AddRange((await db.QueryAsync<Message>($"select * from Message where fk_person_reciever_id = @userid and Changes = {(int)NewChanges.Message}", new { userid = userid })).ToList());
            meses.AddRange((await db.QueryAsync<Message>($"select * from Message where fk_person_sender_id = @userid and Changes = {(int)NewChanges.Delievery}", new { userid = userid })).ToList());
            return meses;
        }
    }
}
