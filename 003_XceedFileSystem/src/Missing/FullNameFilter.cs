using System;

namespace Xceed.FileSystem
{
  // Matches the one item whose full name is the given one (QuickZip leaves the archive itself out this way).
  public class FullNameFilter : Filter
  {
    public FullNameFilter( string fullName )
    {
      if( fullName == null )
        throw new ArgumentNullException( "fullName" );

      m_fullName = fullName;
    }

    public override bool IsItemMatching( FileSystemItem item )
    {
      if( item == null )
        throw new ArgumentNullException( "item" );

      return string.Equals( item.FullName, m_fullName, StringComparison.OrdinalIgnoreCase );
    }

    private string m_fullName;
  }
}
