namespace MqMailCheck
{
    class ConnectImap
    {
    }
}
