/*
 * Two states, Clean or Dirty; Clean is zero, so it is the default value.
 */
namespace Xceed.Zip
{
  internal enum Dirtiness
  {
    Clean,
    Dirty
  }
}
