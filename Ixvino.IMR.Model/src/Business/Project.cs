/*
 * Groups a project record with its admin user record and a count of upper entities.
 */
namespace Ixvino.IMR.Model.Business
{
   public class Project
    {
        public KR_PROJECT ProjectModel { set; get; }

        public KR_USER AdminUserModel { set; get; }

        public int UpperEntityCount { set; get; }
    }
}
