/*
 * Carries two settable string lists, both null until a caller assigns them.
 */
using System.Collections.Generic;

namespace DZQZ.SignBase
{
    public class JsonResult
    {
        public List<string> signInfoList { get; set; }
        public List<string> verifyResultList { get; set; }
        public JsonResult()
        {
        }
    }
}
