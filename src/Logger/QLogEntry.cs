using System;

namespace Zenlefen.Logger
{
    /// <summary>
    /// Represents a strongtyped, serializable log entry.
    /// </summary>
    [Serializable]
    public struct QLogEntry
    {
        public DateTime Time;
        public string Message;
        public LOG_LEVEL Level;
        public string Module;

        /// <summary>
        /// Gets a value indicating if this is an empty struct.
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrEmpty(this.Message); } }

        /// <summary>
        /// Initializes a log entry from a formatted log line.
        /// </summary>
        public QLogEntry( string line )
        {
            var parts = line.Split( new[] { '|' }, 4 );
            Module = parts[ 0 ].Trim();
            Time = DateTime.Parse( parts[ 1 ] );
            Level = (LOG_LEVEL)Enum.Parse( typeof( LOG_LEVEL ), parts[ 2 ].Trim() );
            Message = parts[ 3 ].Trim();
        }

        public QLogEntry( string msg, LOG_LEVEL level, string module )
        {
            this.Time = DateTime.Now;
            Message = msg;
            Level = level;
            Module = module.PadRight( 9 );
        }

		public override string ToString()
		{
			string time = this.Time.ToString( "u" );
			// Remove trailing Z because log is already in local time.
			time = time.Remove( time.Length - 1 ) + "." + this.Time.Millisecond.ToString( "000" );
			time = time.PadRight( 23 );

			string level = this.Level.ToString().PadRight( 8 );

			return Module + " | " + time + " | " + level + " | " + this.Message;
		}
    }
}
