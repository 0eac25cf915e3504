/*
 * Exception raised when no file handler can be built for a file.
 */
using System;

namespace HTServer
{
    public class CreateFileHandlerException : Exception
    {
        public CreateFileHandlerException(){}

        public CreateFileHandlerException(string message) : base(message){}
    }
}
