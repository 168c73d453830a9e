namespace JComm.Shared.Models
{
    /// <summary>
    /// A named parameter of a SQL command or stored procedure, e.g. "@name".
    /// </summary>
    public class SPParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
