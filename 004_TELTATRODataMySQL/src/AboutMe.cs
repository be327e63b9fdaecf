/*
 * Declares an internal class whose only member is an empty public constructor.
 */
using Humanizer;
using MySqlConnector;
using Newtonsoft.Json;
using System.Data.Common;

namespace TELTATRO.Data.MySQL
{
    internal class AboutMe
    {
        public AboutMe()
        {

        }
    }
}
