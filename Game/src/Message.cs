/// <summary>
/// Describes one message by sender id, Type, version and write date; Coin reads a shared CryptInt
/// built from 20.
/// </summary>
public class Message
{
    private static CryptInt _coin = new CryptInt(20);

    public string senderFBID;
    public Type type;
    public int ver;
    public long writedate;
	
    public static int Coin
    {
        get
        {
            return _coin.Get();
        }
    }
    
    /// <summary>
    /// Members take implicit values 0 to 7; inserting one shifts every later value.
    /// </summary>
    public enum Type
    {
        AskLife,
        SendLife,
        //Receive
        ReceiveSendLife,
        ReceiveAskLife,
        
        AskCoin,
        SendCoin,
        
        ReceiveSendCoin,
        ReceiveAskCoin
    }
}
