/*
 * Declares an empty internal class with no members or behavior.
 */
using TELTATRO.Data.Core.DataSource;

namespace TELTATRO.Data.Core;

[System.Reflection.Obfuscation(ApplyToMembers = true, Exclude = false, StripAfterObfuscation = true)]
internal class AboutMe
{
}
