/*
 * Error reasons numbered implicitly from 0 in declared order, so inserting or reordering members
 * changes the values of those that follow.
 */
namespace CommunicationLib.Model
{
    public enum ErrorMessage
    {
        Tranfer_has_been_Canceled,
        Error_while_writing_file,
        Douplicate_User_Founded,
        Unauthorized,
        User_is_already_in,
        Error_while_adding_User,
        Error_while_LogingIn,
        No_connection,
        File_not_found,
        No_file_exits,
        Password_is_incorrect
    }
}
