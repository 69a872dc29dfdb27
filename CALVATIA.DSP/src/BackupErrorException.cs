/*
 * Exception that carries an array of inner exceptions. FileModel fills it with one entry per
 * backup folder that failed, and the message stays the default.
 */
using System;

namespace CALVATIA.DSP
{
    public class BackupErrorException :Exception
    {
        public BackupErrorException() : base()
        {

        }
        public BackupErrorException(Exception[] exceptions) : base()
        {
            this.Exceptions = exceptions;
        }
        public Exception[] Exceptions { get; set; }
    }
}
