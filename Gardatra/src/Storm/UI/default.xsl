<?xml version="1.0" encoding="utf-8"?>
<!-- Lists each value of a SOAP response body, one "name = value" a line. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/">
  <xsl:output method="text" />
  <xsl:template match="/">
    <xsl:for-each select="/soap:Envelope/soap:Body//*[not(*)]">
      <xsl:value-of select="local-name()" />
      <xsl:text> = </xsl:text>
      <xsl:value-of select="." />
      <xsl:text>&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
