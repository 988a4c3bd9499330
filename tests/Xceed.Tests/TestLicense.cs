using System.Collections;
using System.Reflection;

namespace Xceed.Tests;

// The one way tests start behind the licence check: no key exists, so a licence record for
// Xceed Zip for .NET 6.1 is put into each Licenser's list by reflection, as a valid key would.
public abstract class Licensed
{
  static Licensed()
  {
    foreach( string name in new[] { "Xceed.Compression", "Xceed.FileSystem", "Xceed.FileSystem.Windows", "Xceed.Zip" } )
    {
      Assembly assembly;
      try { assembly = Assembly.Load( name ); }
      catch( FileNotFoundException ) { continue; }

      Type[] types = assembly.GetTypes();
      foreach( Type licenser in types.Where( t => t.Name == "Licenser" ) )
      {
        IList list = licenser.GetFields( BindingFlags.Static | BindingFlags.NonPublic )
          .Select( f => f.GetValue( null ) ).OfType<IList>().First();
        object record = types.Where( t => !t.IsAbstract && t.BaseType?.Name == "XceedLicense" )
          .Select( t => Activator.CreateInstance( t, true ) )
          .First( l => ( Type )l.GetType().GetProperty( "LicenseeType", BindingFlags.Instance | BindingFlags.NonPublic ).GetValue( l ) == licenser );
        Type baseType = record.GetType().BaseType;
        FieldInfo product = baseType.GetField( "m_product", BindingFlags.Instance | BindingFlags.NonPublic );
        product.SetValue( record, Enum.Parse( product.FieldType, "XceedZipNET" ) );
        baseType.GetField( "m_versionMajor", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( record, 6 );
        baseType.GetField( "m_versionMinor", BindingFlags.Instance | BindingFlags.NonPublic ).SetValue( record, 1 );
        lock( ( ( ICollection )list ).SyncRoot )
          list.Add( record );
      }
    }
  }
}
