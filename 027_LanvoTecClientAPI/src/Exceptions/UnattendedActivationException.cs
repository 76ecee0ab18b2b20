/*
 * Exception that carries only a message, passed straight to the Exception base.
 */
using System;

namespace LanvoTec.Client.API.Exceptions
{
    public class UnattendedActivationException : Exception
    {
        public UnattendedActivationException(string message ) : base(message)
        {
         
        }


    }
}
