/*
 * Holds processed and total counts for an operation and derives a whole-number percentage from
 * them.
 */
namespace Xceed.FileSystem
{
	public class ProgressionInfo
	{
		// Constructors

		public ProgressionInfo() { }

		// Properties
		public long Processed
		{
			get { return m_processed; }
			set { m_processed = value; }
		}

		public long Total
		{
			get { return m_total; }
			set { m_total = value; }
		}

		/// <summary>
		/// Returns 100 when the total is 0 or processed has reached it. Otherwise it uses integer
		/// division, so 250 of 1000 gives 25 and 999 of 1000 gives 99.
		/// </summary>
		public byte Percent
		{
			get
			{
				if( m_total == 0L || m_processed >= m_total )
					return 100;

				return (byte) ( m_processed * 100 / m_total );
			}
		}

		// Fields
		protected long m_processed = 0, m_total = 0;
	}
}
