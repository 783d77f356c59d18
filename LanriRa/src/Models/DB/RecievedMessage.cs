/*
 * Maps RecievedMessage rows, each keyed by a Guid and tied to a receiving user through
 * fk_userReciever_rm_id. Lookups go through ReadCode, because the int-keyed Read always returns
 * null. The queries give a user's unseen count and paged history, and pick file messages waiting
 * for transfer by deliveryType, latest PriorityTransferring first. ReadLastMessages keeps its
 * paging offsets in ref parameters that the caller passes back on the next call.
 */
using CommunicationLib.Model;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LanriRa.Models.DB
{
    public class RecievedMessage : LanriRa.Models.DBFunc.CRUDdb<RecievedMessage>
    {
        public RecievedMessage()
        {
            set_OBJ(this);
        }
        public Guid ID { get; set; }

        public ConnectionType MessageType { get; set; }
        public SendType sendType { get; set; }
        public MediaType mediaType { get; set; }
        public DeliveryType deliveryType { get; set; }
        public DateTime RecieveTime { get; set; }
        /// <summary>
        /// Defaults to the creation time in UTC. The file queries below take the highest value
        /// first.
        /// </summary>
        public DateTime PriorityTransferring { get; set; } = DateTime.Now.ToUniversalTime();
        public string Message { get; set; }
        public int fk_userReciever_rm_id { get; set; }
        public bool Seen { get; set; }
        public override RecievedMessage Read(int id)
        {
            return null;
        }
        public RecievedMessage ReadCode(Guid id)
        {
            try
            {
                return getDB().Query<RecievedMessage>("select * from RecievedMessage where ID=@id", new { id = id }).FirstOrDefault<RecievedMessage>();
            }
            catch (Exception)
            {

                return null;


            }
        }
        public int ReadCodeIndex(Guid id, int userid)
        {
            try
            {
                // Loads all of the user's messages newest first and numbers them from 0. If the
                // target is the second newest, the result is 1. A duplicate ID makes
                // SingleOrDefault throw, and that is caught as -1.
                var res = getDB().Query<RecievedMessage>("select * from RecievedMessage where fk_userReciever_rm_id = @userid ORDER BY [RecieveTime] desc ", new { userid = userid }).Select((item, index) => new { Item = item, Index = index })
        .SingleOrDefault(m => m.Item.ID == id);
                if (res == null)
                    return -1;
                else
                    return res.Index;
            }
            catch (Exception)
            {

                return -1;


            }
        }
        public override List<RecievedMessage> ReadList(int skip, int take)
        {
            return getDB().Query<RecievedMessage>("select * from RecievedMessage ORDER BY [RecieveTime] desc LIMIT @take OFFSET @skip", new { take = take, skip = skip }).ToList<RecievedMessage>();
        }
        public int CountUnseens(int userid)
        {
            // COUNT(*) always returns exactly one row, so Single does not throw for users with no
            // messages.
            return getDB().Query<int>("select COUNT(*) from RecievedMessage where fk_userReciever_rm_id = @userid and Seen = @seen", new { userid = userid, seen = false }).Single();

        }
        public int SetAllSeen(int userid)
        {
            // Returns the number of rows changed.
            return getDB().Execute("update RecievedMessage set Seen = @seen where fk_userReciever_rm_id = @userid", new { userid = userid, seen = true });

        }
        public RecievedMessage ReadLastMessage(int userid) 
        {
            // LIMIT 1 keeps SingleOrDefault to at most one row, so it returns null only when the
            // user has no messages.
            return getDB().Query<RecievedMessage>("select * from RecievedMessage where fk_userReciever_rm_id = @userid ORDER BY [RecieveTime] desc LIMIT @take", new { userid = userid, take = 1 }).SingleOrDefault();

        }
        public List<RecievedMessage> ReadLastMessages(int userid, ref int skipUp ,ref int skipDown,int take = 20, bool readNew = true,bool readLast=true, bool readDown=false)
        {
            var list = new List<RecievedMessage>();
            List<RecievedMessage> unread = null;
            if (readNew)
            {
                 // Fetches up to take unseen messages, oldest first; readLast flips them to newest
                 // first.
                 unread = getDB().Query<RecievedMessage>("select * from RecievedMessage where fk_userReciever_rm_id = @userid and Seen = @seen ORDER BY [RecieveTime] LIMIT @take", new { userid = userid, seen =false , take = take }).ToList();
                if (unread.Count > 0)
                {
                    if(readLast)
                    unread.Reverse();
                list.AddRange(unread);
                }
            }
            if(readLast&& take>0)
            {
                // Unseen and seen rows are each limited to take, so the list can hold up to twice
                // take.
                List<RecievedMessage> res = getDB().
               Query<RecievedMessage>("select * from RecievedMessage where fk_userReciever_rm_id = @userid  and Seen = @seen ORDER BY [RecieveTime] desc LIMIT @take OFFSET @skipUp",
               new { userid = userid, take = take, skipUp = skipUp , seen = true }).ToList();
                list.AddRange(res);
                // With skipUp 0, take 20, 3 unseen and 20 seen rows, the list holds 23 and skipUp
                // becomes 23.
                skipUp = skipUp+res.Count;
                if (unread != null)
                    skipUp =skipUp+unread.Count;
                
            }else if(readDown && take  >0 && skipDown != 0)
            {

                skipDown = skipDown - take;
                if(skipDown <0)
                {
                    // If the step back passes zero, take shrinks. skipDown 15 with take 20 gives
                    // -5, so take becomes 15 and skipDown 0.
                    take = take + skipDown;
                    skipDown = 0;
                }
                List<RecievedMessage> res = getDB().Query<RecievedMessage>("select * from RecievedMessage where fk_userReciever_rm_id = @userid  and Seen = @seen ORDER BY [RecieveTime] desc LIMIT @take OFFSET @skipDown", new { userid = userid, take = take, skipDown = skipDown , seen = true }).ToList();
                // Rows come newest first and are reversed to oldest first.
                res.Reverse();
               
               list.AddRange(res);

            }



            return list;
        }
        public List<RecievedMessage> ReadUnsendMessages()
        {
            // Returns every NotRecieved message, whatever its MessageType.
            return getDB().Query<RecievedMessage>($"select * from RecievedMessage where deliveryType = {(int)DeliveryType.NotRecieved}").ToList();
        }
        public RecievedMessage ReadUnsendFiles()
        {
            // Returns at most one file message with deliveryType None, the one with the latest
            // PriorityTransferring.
            return getDB().Query<RecievedMessage>($"select * from RecievedMessage where MessageType = {(int)ConnectionType.File} and  deliveryType = {(int)DeliveryType.None} ORDER BY [PriorityTransferring] desc LIMIT 1").FirstOrDefault();
        }
        public RecievedMessage ReadUnDonwloadFiles()
        {
            return getDB().Query<RecievedMessage>($"select * from RecievedMessage where MessageType = {(int)ConnectionType.File} and  deliveryType = {(int)DeliveryType.DownloadNone} ORDER BY [PriorityTransferring] desc LIMIT 1").FirstOrDefault();
        }
        public async Task<bool> DeleteByUserId(int uid)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Deletes every message received by this user. Any exception gives false.
                    getDB().Execute(@"delete from RecievedMessage where fk_userReciever_rm_id = @uid", new { uid = uid });
                    return true;
                }
                catch { }
                return false;
            });
        }
    }
}
