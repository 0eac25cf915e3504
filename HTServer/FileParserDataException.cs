/*
 * Exception thrown by a parser when file content cannot be read as data.
 */
using System;

namespace HTServer
{
	public class FileParserDataException : Exception
	{
		public FileParserDataException()
		{}
	}
}
