<%@ WebHandler Language="C#" Class="StatServer.receivejsonlog" %>
