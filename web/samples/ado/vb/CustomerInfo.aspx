<%@ Page Language="C#" AutoEventWireup="false" Inherits="samples.ado.vb.CustomerInfo" %>
<%@ Register TagPrefix="gateway" Namespace="FlashGateway" Assembly="FlashGateway" %>
<gateway:Flash ID="Flash" runat="server" />
<asp:DataGrid ID="CustomerDataGrid" runat="server" />
