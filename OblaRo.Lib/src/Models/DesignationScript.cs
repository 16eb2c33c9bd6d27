using OblaRo.Data;

namespace OblaRo.Models
{
    //========================================================================================================

    public class DesignationScript : ScriptBase<DesignationScript, DesignationScene>
    {
        //----------------------------------------------------------------------------------------------------

        public DesignationScript(IDataContext dataContext) :
            base(MediaType.DesignationScript, dataContext)
        {
        }

        //----------------------------------------------------------------------------------------------------

        public override bool CanChildHaveAttachment(IMediaRecord record) => record is Designation;
    }
}
