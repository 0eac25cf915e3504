/*
 * Serializable exception that carries no message of its own, only its type.
 */
using System;

namespace Garrovia.Rdm
{
  [Serializable()]
  public class RdmNoMoreDataException : Exception
  {
    public RdmNoMoreDataException() : base() { }
  }
}
