using BraviDor.Data.XmlPersistor.Dtap;

namespace BraviDor.Data.XmlPersistor;

/// <summary>The DTAP repository used when none is registered: the XML one.</summary>
public class DefaultAmDtapPersistor : DtapXmlRepository
{
}
