namespace AutoGenerator.Custom.Data{public record BulkDeleteResult(string Id,bool IsSuccess,string ErrorMessage=null);}
