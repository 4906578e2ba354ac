// Stand-in for Unity's engine assembly: lets the player and the tests reach the host API.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Player")]
[assembly: InternalsVisibleTo("TopDownActionRPG.Tests")]
