using System.Collections.Generic;using System.Text;using System.Threading.Tasks;
namespace AutoGenerator.Custom.Data{public record BulkDeleteResult(string Id,bool IsSuccess,string ErrorMessage=null);}
