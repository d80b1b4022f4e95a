/*
 * Exception type the converters throw for bad input, carrying only a message.
 */
using System;

namespace Zentevo.PdaStore
{
  public class ConverterException : ApplicationException
  {
    public ConverterException(string message)
      :  base(message)
    {
    }
  }
}
