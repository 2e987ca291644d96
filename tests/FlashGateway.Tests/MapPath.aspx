<%@ Page Language="C#" AutoEventWireup="false" %>
<%@ Register TagPrefix="gateway" Namespace="FlashGateway" Assembly="FlashGateway" %>
<script runat="server">
protected override void OnLoad(EventArgs e) { Flash.Result = Flash.MapPath("db/x.mdb"); }
</script>
<gateway:Flash ID="Flash" runat="server" />
