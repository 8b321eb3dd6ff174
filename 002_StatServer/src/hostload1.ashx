<%@ WebHandler Language="C#" Class="StatServer.hostload1" %>
