/*
 * Groups rights under a group code; the constructor sets only the code and leaves Rights null.
 */
using System.Collections.Generic;

namespace GALREVAN.Identity.Business
{
    public class RightGroupModel
    {
        public string GroupCode { get; set; }
        public List<RightModel> Rights { get; set; }
        public RightGroupModel(string groupCode)
        {
            GroupCode = groupCode;
        }
    }
}
