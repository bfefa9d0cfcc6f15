/*
 * An attribute carrying a label and a ChannelTypeEnum group, both fixed at construction and
 * exposed read-only.
 */
using System;

namespace Ixvino.IMR.Protocol
{
    public class ConfigAttribute :Attribute
    {
        private readonly string label;
        private readonly ChannelTypeEnum group;

        /// <summary>
        /// Arguments are stored as given, so a null label comes back unchanged from Label.
        /// </summary>
        public ConfigAttribute(string label,ChannelTypeEnum channelType)
        {
            this.label = label;
            this.group = channelType;
        }
        public string Label
        {
            get { return label; }
        }

        public ChannelTypeEnum Group
        {
            get { return group; }
        }
    }
}
