/*
 * Exception type, visible only in this assembly, that carries just a message.
 */
using System;

namespace DZQZ.SignBase
{
    class MyException : Exception
    {
        public MyException(String message) : base(message)
        {
        }
    }
}
