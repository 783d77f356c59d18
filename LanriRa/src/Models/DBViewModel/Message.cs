/*
 * Plain data shapes for calls, file transfers, user lookups and message replies, two of which also
 * build their own instances. PerosnShort.readLikeUsers fetches users matching a name through a
 * server-flagged Person, drops blocked ones and projects the rest into name-sorted short records,
 * while ReplyModel.MakeOne flattens a reply into a one-line preview of limited length.
 */
using LanriRa.Models.DB;
using LanriRa.Models.DBFunc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriRa.Models.DBViewModel {
    public class CallModel : JasonModels<CallModel> {
        public AnswerType answerType { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
    public class FileDetail : JasonModels<FileDetail> {
        public string LoaclName { get; set; }
        public string ShowName { get; set; }
        public int Percent { get; set; }
        public long Size { get; set; }
        public string ServName { get; set; } = "";
        /// <summary>
        /// Speed is held as display text, not a number, and starts at zero bytes per second.
        /// </summary>
        public string Speed { get; set; } = "0 B/s";
        public DeliveryType LastDeli { get; set; }
        public CommunicationLib.Model.LogState state { get; set; } = CommunicationLib.Model.LogState.Start;
        /// <summary>
        /// Requestedstate starts at None, while state starts at Start.
        /// </summary>
        public CommunicationLib.Model.LogState Requestedstate { get; set; } = CommunicationLib.Model.LogState.None;
        public lockStatus lockS { get; set; }
        public FileQuality Fquality { get; set; }
        public bool seen { get; set; }
        public string Reply { get; set; }
    }
    public class PerosnShort : JasonModels<PerosnShort> {
        public int ID { get; set; }
        [System.ComponentModel.DisplayName("Name of User's Account")]
        public string UserName { get; set; }
        [System.ComponentModel.DisplayName("User's Sex")]
        public Sex sex { get; set; }
        /// <summary>
        /// isServer is set before ReadAllUsers is called; an empty result skips removeBlocked and
        /// returns a new empty list.
        /// </summary>
        public List<PerosnShort> readLikeUsers(string name, int userid) {
            Person person = new Person();
            person.isServer = true;
            var users = person.ReadAllUsers(name, userid);
            if (users.Count > 0) {
                users = person.removeBlocked(users, userid);
                return PersonToShort(users);
            }
            else {
                return new List<PerosnShort>();
            }
        }
        public List<PerosnShort> PersonToShort(List<Person> people) {
            // Sorting runs after projection, by UserName with the default string order, so users
            // named b and a come back as a then b.
            return people.Select(person => new PerosnShort { UserName = person.UserName, ID = person.ID, sex = person.Sex }).OrderBy(m => m.UserName).ToList();
        }
    }
    public class ReplyModel : JasonModels<ReplyModel> {
        public Guid Code { get; set; }
        public string RepMessage { get; set; }
        public string MainMessage { get; set; }
        public ReplyModel MakeOne(string Reply, string Mes, Guid code) {
            ReplyModel reply = new ReplyModel();
            reply.MainMessage = Mes;
            reply.Code = code;
            // Only Environment.NewLine sequences become spaces, so other line-break forms stay in
            // the preview.
            reply.RepMessage = Reply.Replace(Environment.NewLine, " ");
            // A 50-character reply keeps its first 45 characters plus "...", 48 in all; one of 45
            // or fewer is kept whole.
            if (reply.RepMessage.Length > 45)
                reply.RepMessage = reply.RepMessage.Substring(0, 45) + "...";
            return reply;
        }
    }
}
