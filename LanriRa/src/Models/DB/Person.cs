/*
 * Maps Person rows through Dapper and keeps each user's blocks as a comma-separated ID string in
 * BlockList. The helpers split and search that string, and rejoin it before writing back through
 * Edit. addRecievedPerson stores an incoming person by moving its ID into serverID and blanking
 * local-only fields; readByserverid finds it again, and MakeFake uses the same path to create
 * placeholders. Password and Number pass through PassHash when saving and logging in. Several
 * queries take their parameters from get_OBJ(), so those fields must be set beforehand.
 */
using DBModels;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CDisplayName = System.ComponentModel.DisplayNameAttribute;
namespace LanriRa.Models.DB
{
    public class Person : LanriRa.Models.DBFunc.CRUDdb<Person>
    {
        public Person()
        {
            set_OBJ(this);
        }
        public int ID { get; set; }
        public int serverID { get; set; }
        [CDisplayName("Name of User's Account")] public string UserName { get; set; }
        [CDisplayName("User's Code in a Connction")] public Guid ConnectionCode { get; set; }
        [CDisplayName("User's Sex")] public Sex Sex { get; set; }
        [CDisplayName("User's Number")] public string Number { get; set; }
        [CDisplayName("Time of User's SigningUp")] public DateTime SignUp { get; set; }
        [CDisplayName("Time of User's LastOnline")] public DateTime LastOnline { get; set; }
        [CDisplayName("State of Online")] public UserState userState { get; set; }
        [CDisplayName("Is User is LogedIn")] public bool isLogedIn { get; set; }
        [CDisplayName("User's Password")] public string Password { get; set; }
        public bool isServer { get; set; }
        [CDisplayName("Block List")] public string BlockList { get; set; } = "";

        // Example --> "2,3,2"
        public List<Person> removeBlocked(List<Person> persons, int UserId)
        {
            // The list is changed in place and the same instance is returned; null or empty lists
            // come back untouched.
            if (persons!=null)
                if (persons.Count > 0)
                { 
                    // A user with no row blocks nobody, but others may still block its ID.
                    var current = new Person().Read(UserId) ?? new Person() { ID = UserId };
                    for (int i = 0; i < persons.Count; i++)
                    {
                       
                        if(isBlockBetween(persons[i], current))
                        {
                            // i-- makes the element that shifts into slot i get checked. Without
                            // it, removing A from [A,B] would move B to index 0 and skip it.
                            persons.RemoveAt(i);
                            i--;
                        }
                    }
                }
            return persons;
        }
        /// <summary>
        /// Blocking counts in either direction: p1.BlockList "5,7" with p2.ID 7 is true, and so is
        /// the reverse.
        /// </summary>
        public bool isBlockBetween(Person p1,Person p2)
        {
            if(isBlockUserContain(p1,p2.ID.ToString()))
            {
                return true;
            }
            else if(isBlockUserContain(p2, p1.ID.ToString()))
            {
                return true;
            }
            return false;
        }
        public bool isBlockUserContain(Person person, string userId)
        {
            string[] blockedIds = person.getBlockArray();
            // Matching is exact on split entries, so "2" is found in "12,2" but not in "12".
            // Entries are not trimmed, so " 2" never matches.
            return Array.IndexOf(blockedIds, userId) != -1;
        }
        public bool isBlockUserContain(string userId)
        {
            string[] blockedIds = getBlockArray();
            return Array.IndexOf(blockedIds, userId) != -1;
        }
        /// <summary>
        /// Returns an empty list for null or "". Duplicates are kept, so "2,3,2" gives three
        /// entries.
        /// </summary>
        private List<string> getBlockList()
        {
            if (string.IsNullOrEmpty(BlockList))
                return new List<string>();
            else
                return BlockList.Split(',').ToList();
        }
        private string[] getBlockArray()
        {
            if (string.IsNullOrEmpty(BlockList))
                return new string[] { };
            else
                return BlockList.Split(',');
        }
        /// <summary>
        /// Each entry goes through int.Parse, so a non-numeric entry throws, and the exception
        /// surfaces at the await. IDs with no row are skipped.
        /// </summary>
        public async Task<List<Person>> getBlockPersonList()
        {
            var personList = new List<Person>();
            if (string.IsNullOrEmpty(BlockList))
                return personList;
            return await Task.Run(() =>
            {
                var blockedIds = getBlockList();
                foreach (var blockedId in blockedIds)
                {
                    var person = Read(int.Parse(blockedId));
                    if (person != null)
                        personList.Add(person);
                }
                return personList;
            });
        }
        public async Task<Person> removeAUserBlock(int userId)
        {
            if (string.IsNullOrEmpty(BlockList))
                return null;
            var list = getBlockList();
            // List.Remove drops only the first match: removing 2 from "2,3,2" leaves "3,2". The
            // method returns null when the list is empty or the ID is absent.
            var res= list.Remove(userId.ToString());
            if(res)
            {
                BlockList = string.Join(",",list);
               return await Edit();
            }
            return null;
        }
        public async Task<Person> setAUserBlock(int userId)
        {
            
            // Already-present IDs return null, so this path adds no duplicates. Starting from "",
            // blocking 4 gives "4", then blocking 9 gives "4,9".
            if (!isBlockUserContain(userId.ToString()))
            {
                var list = getBlockList();
                list.Add(userId.ToString());
                BlockList = string.Join(",", list);
                return await Edit();
            }
            return null;
        }
        public async Task<Person> addRecievedPerson(Person p)
        {
            try
            {
                // Incoming persons are matched on serverID, since their own ID belongs to the
                // sender.
                var stored = readByserverid(p.ID);
                if (stored == null)
                {
                    p.Password = "";
                    p.Number = "";
                    p.LastOnline = DateTime.MinValue;
                    p.SignUp = DateTime.MinValue;
                    p.isServer = false;
                    p.isLogedIn = true;
                    p.ConnectionCode = Guid.Empty;
                    p.serverID = p.ID;
                    // ID 0 lets Add create a new row. The re-read by serverID then returns the
                    // stored row with its local ID; it runs before res is checked, so p may be
                    // null.
                    p.ID = 0;
                    bool res = await p.Add(true);
                    p = p.readByserverid(p.serverID);

                    if (res)
                        return p;
                }
                else
                {
                    // For a known person, only Sex and UserName are refreshed. Any exception in
                    // this method ends in null.
                    stored.Sex = p.Sex;
                    stored.UserName = p.UserName;
                    return await stored.Edit();
                }
            }
            catch
            {

            }
            return null;
        }
        public override Person Read(int id)
        {
            return getDB().Query<Person>("select * from Person where ID=@id", new { id = id }).FirstOrDefault<Person>();
        }
        public override List<Person> ReadList(int skip, int take)
        {
            // Lists only rows with isServer true, newest SignUp first, paged by LIMIT/OFFSET.
            return getDB().Query<Person>("select * from Person where isServer = True ORDER BY [SignUp] desc LIMIT @take OFFSET @skip", new { take = take, skip = skip }).ToList<Person>();
        }
        public Person readByserverid(int id)
        {
            try
            {
                // If several rows share the serverID, the first one returned wins. Errors are
                // swallowed and give null.
                return getDB().Query<Person>("select * from Person where serverID=@id", new { id = id }).FirstOrDefault<Person>();
            }catch
            {

            }
            return null;
        }
        public async Task<bool> deleteSameContantByServerID(int id)
        {
            try
            {
                // Skip(1) keeps the first row the query returns and deletes every other row with
                // the same serverID.
                var person = getDB().Query<Person>("select * from Person where serverID=@id", new { id = id }).Skip(1).ToList();             
                return await DeleteRenge(person);

            }catch
            {

            }
            return false;
        }
        public async Task<Person> ReadByCode(Guid Code)
        {
            return await Task.Run(() =>
            {
                // Finds the user whose ConnectionCode was set by Login.
                return getDB().Query<Person>("select * from Person where ConnectionCode=@Code", new
                {
                    Code = Code
                }).FirstOrDefault<Person>();
            });
        }
        public async Task<List<Person>> ReadUnknowen()
        {
            return await Task.Run(() =>
            {
                // The Sex enum value is written into the SQL as its integer.
                return getDB().Query<Person>($"select * from Person where Sex={(int)Sex.Unknowen}").ToList<Person>();
            });
        }
        public Person ReadForSend(int uid)
        {
            // Works on a fresh Read copy, so blanking fields here does not change the stored row.
            Person p = Read(uid);
            if (p == null)
                return null;
            p.Password = "";
            p.Number = "";
            p.LastOnline = DateTime.MinValue;
            p.SignUp = DateTime.MinValue;
            p.isServer = false;
            p.isLogedIn = false;
            p.ConnectionCode = Guid.Empty;
            return p;

        }
        public async Task<bool> updateLastSeenPerson(Guid code)
        {
            var p = await new Person().ReadByCode(code);
            if (p != null)
            {
                p.LastOnline = DateTime.UtcNow;
                // Only LastOnline is written: a whole-row Edit would put back what a sign-out wrote meanwhile.
                var res = await Task.Run(() => getDB().Execute("update Person set LastOnline = @LastOnline where ID = @ID", p));
                // Execute returns the number of affected rows, so 0 means the ID no longer matched
                // a row.
                if (res != 0)
                    return true;
            }
            return false;

        }
        public bool duplicateUser()
        {
            var person = get_OBJ();
            // True when any row has the same UserName and isServer as the get_OBJ() object.
            var count = getDB().Query<Person>("select * from Person where UserName = @UserName and isServer = @isServer", person).Count();
            if (count == 0)
                return false;
            else
                return true;
        }
        public Person exitsUser()
        {
            var person = get_OBJ();
            // Overwrites Password on the get_OBJ() object with its encrypted form. Because
            // encryption is deterministic, this equals what SaveNewPerson stored, so the
            // comparison can run in SQL.
            person.Password = PassHash.EncryptString(person.Password);
            var user = getDB().Query<Person>("select * from Person where UserName = @UserName and Password = @Password and isServer = @isServer", person).FirstOrDefault();
            if (user != null)
            {
                // Number is stored encrypted by SaveNewPerson and Login, so it is decrypted before
                // the user is returned.
                user.Number = PassHash.DecryptString(user.Number);
                return user;
            }
            else
                return null;
        }
        public async Task<bool> SaveNewPerson()
        {

            try
            {
                SignUp = DateTime.UtcNow;
                BlockList = "";
                LastOnline = DateTime.UtcNow;
                // Encryption must happen before Add so the row never holds plain values.
                Password = PassHash.EncryptString(Password);
                Number = PassHash.EncryptString(Number);
                var res = await Add(true);
                // serverID is copied from ID after Add, on this instance only; nothing here writes
                // it back.
                serverID = ID;
                return res;

            }
            catch
            {

            }
            return false;
        }
        public async Task<Person> Login(bool login = true)
        {
            try
            {
                // Does nothing and returns null when already logged in. Login(false) still issues
                // a new ConnectionCode but leaves isLogedIn false.
                if (!isLogedIn)
                {
                    ConnectionCode = CommunicationLib.Log.GUIDMaker.make();
                    isLogedIn = login;
                    // Number is encrypted again before Edit, so this instance must hold it
                    // decrypted, as exitsUser returns it.
                    Number = PassHash.EncryptString(Number);
                    return await Edit();
                }

            }
            catch
            {

            }
            return null;
        }
        public List<Person> ReadAllUsers(string name,int userid)
        {
            // "Ab" becomes "%ab%" for LIKE. A null name throws NullReferenceException.
            name = "%"+name.ToLower()+"%";
            var p = getDB().Query<Person>("select * from Person where UserName like @name order by SignUp desc", new
            {
                name = name,
                
            });
            // The isServer match and the exclusion of userid are applied in memory, after every
            // name match is loaded.
            return p.Where(m => m.isServer == isServer && m.ID != userid).ToList();
        }
        public List<Person> ReadAllUsersApp()
        {
            var p = get_OBJ();
            return getDB().Query<Person>("select * from Person where isServer = @isServer", p).ToList();
        }
        public async Task<bool> DelAllPersonsAndMessages()
        {
            // The whole RecievedMessage table is cleared before Person rows with isServer false
            // are deleted. The method returns true without checking either step.
            await new RecievedMessage().DeleteAllTable();
            var users = getDB().Query<Person>(@"select * from Person where isServer = @way", new { way = false }).ToList();
            await DeleteRenge(users);
            return true;
        }
        public async Task<bool> DeleteByUserId(int uid)
        {
            return await Task.Run(() =>
            {
                try
                {
                    getDB().Execute(@"delete from Person where ID = @uid", new { uid = uid });
                    return true;
                }
                catch { }
                return false;
            });
        }
        public async Task<Person> MakeFake(int serverid)
        {
            // Waits one second before checking whether the person already exists.
            await Task.Delay(1000);
            var person = readByserverid(serverid);
            if (person != null) return person;
            var NewPerson = new DB.Person();
            NewPerson.ID = serverid;
            // For server ID 42, the placeholder is named "Unknowen[42]" with Sex.Unknowen.
            // addRecievedPerson then moves 42 into serverID, and ReadUnknowen can list the row
            // later.
            NewPerson.UserName = $"Unknowen[{serverid}]";
            NewPerson.Sex = Sex.Unknowen;
            return await NewPerson.addRecievedPerson(NewPerson);

        }
    }
}
