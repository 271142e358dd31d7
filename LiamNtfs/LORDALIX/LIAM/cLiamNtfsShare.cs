using System.Collections.Generic;
using System.Threading.Tasks;
using LiamNtfs;

namespace LORDALIX.LIAM
{
    /// <summary>
    /// Data area for the provider's RootPath, the top of its folders (level 0). Its UID is the
    /// hash of RootPath, which the level-1 folders take as their parent UID.
    /// </summary>
    public class cLiamNtfsShare : cLiamDataAreaBase
    {

        public cLiamNtfsShare(cLiamProviderNtfs Provider, cNtfsResultBase Share) : base(Provider)
        {
            TechnicalName = Share.Path;
            UID = cLiamNtfsFolder.GetUniqueDataAreaID(Share.Path);
            DisplayName = new System.IO.DirectoryInfo(Share.Path).Name;
            Level = 0;
            DataType = eLiamDataAreaTypes.NtfsShare;
        }

        /// <summary>
        /// Always returns an empty list, as the folders do; the provider lists the folders below.
        /// </summary>
        public override Task<List<cLiamDataAreaBase>> getChildrenAsync(int Depth = -1)
        {
            return Task.FromResult(new List<cLiamDataAreaBase>());
        }
    }
}
