using System;

namespace Library.Core.Parameter
{
    /// <summary>
    /// One named value for library_Trans.Execute. NText sends the value as ntext on SQL Server.
    /// </summary>
    public class library_Parameter
    {
        public string ParameterName { get; set; }
        public object Value { get; set; }
        public bool NText { get; set; }
    }
}
