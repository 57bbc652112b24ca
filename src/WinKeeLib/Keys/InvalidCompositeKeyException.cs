// Thrown when the password or key file does not match the database.
using System;

namespace WinKeeLib.Keys
{
    public class InvalidCompositeKeyException : Exception
    {
        public InvalidCompositeKeyException()
            : base("The composite key is invalid.")
        {
        }
    }
}
