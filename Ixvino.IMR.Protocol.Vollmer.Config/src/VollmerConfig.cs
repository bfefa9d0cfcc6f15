namespace Ixvino.IMR.Protocol
{
    /// <summary>
    /// vollmer协议设备
    /// </summary>
    /// <source>
    /// <![CDATA[
    /// <Device Id="2001" IP="192.168.168.1" Port="9004" Name="S101" Brand="S101" />
    /// ]]>
    /// </source>
    /// <source>
    /// <![CDATA[
    /// name			敏感解析器
    /// port			9004
    /// IP 				192.168.168.1
    /// terminator		13 
    /// protocol		自定义
    /// ]]>
    /// </source>
    public class VollmerDevice : Device
    {
        public int DelayMS { get; set; }
    }

    /// <summary>
    /// 以太网通道/TouchSense
    /// </summary>
    /// <source>
    /// <![CDATA[
    /// <Channel Id="4" Name="TouchSense" DevMode="Client" WorkMode="Duplex" Protocol="IFC11213">
    ///		<PhyLayer Protocol="IEEE802.3">
    ///			<MacLayer Protocol="IEEE802.3">
    ///				<Ethernet DevMode="Client" ServerIP="192.168.168.41" ServerPort="2102" localIP="10.120.31.210" localPort="2102" delay="10" dropDelay="300" reconnect="30" slideWindow="10" /> 
    ///			</MacLayer>
    ///		</PhyLayer>
    ///	</Channel>
    /// ]]>
    /// </source>
    public class VollmerEthernetChannel : EthernetChannel
    {
        public string ServerIP { get; set; }
        public int ServerPort { get; set; }
        public string localIP { get; set; }
        public int localPort { get; set; }
    }
}
