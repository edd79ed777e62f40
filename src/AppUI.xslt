<?xml version="1.0" encoding="utf-8"?>
<!--
  Registers the toolbox docker with the host (CDR). The host applies this stylesheet to its own UI
  configuration: everything is copied unchanged, and the docker, the WPF item that hosts
  Acute.ToolboxDockerControl and the command that shows and hides the docker are added.
-->
<xsl:stylesheet version="1.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:frmwrk="Corel Framework Data"
                exclude-result-prefixes="frmwrk">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true"/>
  </frmwrk:uiconfig>

  <!-- Identity: what the host already has stays as it is. -->
  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <!-- The WPF item that creates the docker control, and the command that toggles the docker. -->
  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <itemData guid="989ba91a-e1fc-4ead-9db6-301e244e2e60"
                type="wpfhost"
                hostedType="Addons\AcuteToolbox\AcuteToolbox.dll,Acute.ToolboxDockerControl"
                enable="true"/>
      <itemData guid="5689b77b-b553-430a-87d3-265a28bc622f"
                type="checkButton"
                check="*Docker('5f7b0e70-946f-4ab9-afaf-f7b76ce2930b')"
                userCaption="工具箱"
                enable="true"/>
    </xsl:copy>
  </xsl:template>

  <!-- The docker itself, filled by the WPF item. -->
  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <dockerData guid="5f7b0e70-946f-4ab9-afaf-f7b76ce2930b" userCaption="工具箱">
        <container>
          <item dock="fill" margin="0,0,0,0" guidRef="989ba91a-e1fc-4ead-9db6-301e244e2e60"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>

</xsl:stylesheet>
