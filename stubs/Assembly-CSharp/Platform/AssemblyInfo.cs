// Stand-in for the game's assembly: the plug-in is compiled with access to the game's non-public members
// (it declares IgnoresAccessChecksTo("Assembly-CSharp")). Members that it both uses directly and looks up with
// BindingFlags.NonPublic are internal here, visible to the plug-in alone.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("EtgMultiplayer")]
