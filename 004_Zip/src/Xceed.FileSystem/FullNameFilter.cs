using System;

namespace Xceed.FileSystem
{
  // Matches the one item of the given full name; QuickZip puts it in a NotFilter to leave the zip file out of what it zips.
  internal class FullNameFilter : Filter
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

      // Ordinal comparison, so "C:\a.zip" and "c:\A.zip" do not match.
      return String.Equals( item.FullName, m_fullName, StringComparison.Ordinal );
    }

    private string m_fullName;
  }
}
