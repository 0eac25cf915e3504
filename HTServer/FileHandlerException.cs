/*
 * Exception raised when a file to be handled does not exist.
 */
using System;

namespace HTServer
{
	public class FileHandlerException : Exception
	{
		public FileHandlerException()
		{}
	}
}
