/// <summary>
/// Plain data holder for one terminal: an identifier, a label and a transaction type, all settable
/// strings.
/// </summary>
public class Terminal
{
    public string ID { get; set; }
    public string Label { get; set; }
    public string TransactionType { get; set; }
}
