<?xml version="1.0" encoding="UTF-8"?>
<!--
  Cadena original del CFDI 4.0, con los complementos que escribe el programa (Pagos 2.0,
  Nómina 1.2, Carta Porte 3.1): ||valor|valor|...||. Cada atributo sale con sus espacios
  normalizados, en el orden del esquema del SAT (la lista de cada nodo, abajo); los nodos hijos
  en el orden del documento. Un nodo sin lista da sus atributos en el orden del documento.
  Quedan fuera Sello, Certificado, xsi:schemaLocation y la Addenda.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
  xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:pago20="http://www.sat.gob.mx/Pagos20"
  xmlns:nomina12="http://www.sat.gob.mx/nomina12" xmlns:cartaporte31="http://www.sat.gob.mx/CartaPorte31">
  <xsl:output method="text" version="1.0" encoding="UTF-8" indent="no"/>

  <xsl:template match="/">|<xsl:apply-templates select="cfdi:Comprobante"/>||</xsl:template>

  <xsl:template match="cfdi:Addenda"/>

  <!-- Impuestos del comprobante: cada total va detrás de sus impuestos. -->
  <xsl:template match="cfdi:Comprobante/cfdi:Impuestos">
    <xsl:apply-templates select="cfdi:Retenciones"/>
    <xsl:apply-templates select="@TotalImpuestosRetenidos"/>
    <xsl:apply-templates select="cfdi:Traslados"/>
    <xsl:apply-templates select="@TotalImpuestosTrasladados"/>
  </xsl:template>

  <xsl:template match="@*">|<xsl:value-of select="normalize-space(.)"/></xsl:template>

  <xsl:template match="*">
    <xsl:variable name="orden">
      <xsl:choose>
        <xsl:when test="self::cfdi:Comprobante">Version Serie Folio Fecha FormaPago NoCertificado CondicionesDePago SubTotal Descuento Moneda TipoCambio Total TipoDeComprobante Exportacion MetodoPago LugarExpedicion Confirmacion</xsl:when>
        <xsl:when test="self::cfdi:InformacionGlobal">Periodicidad Meses Año</xsl:when>
        <xsl:when test="self::cfdi:Emisor">Rfc Nombre RegimenFiscal FacAtrAdquirente</xsl:when>
        <xsl:when test="self::cfdi:Receptor">Rfc Nombre DomicilioFiscalReceptor ResidenciaFiscal NumRegIdTrib RegimenFiscalReceptor UsoCFDI</xsl:when>
        <xsl:when test="self::cfdi:Concepto">ClaveProdServ NoIdentificacion Cantidad ClaveUnidad Unidad Descripcion ValorUnitario Importe Descuento ObjetoImp</xsl:when>
        <xsl:when test="self::cfdi:Traslado or self::cfdi:Retencion">Base Impuesto TipoFactor TasaOCuota Importe</xsl:when>
        <xsl:when test="self::cfdi:ACuentaTerceros">RfcACuentaTerceros NombreACuentaTerceros RegimenFiscalACuentaTerceros DomicilioFiscalACuentaTerceros</xsl:when>
        <xsl:when test="self::pago20:Totales">TotalRetencionesIVA TotalRetencionesISR TotalRetencionesIEPS TotalTrasladosBaseIVA16 TotalTrasladosImpuestoIVA16 TotalTrasladosBaseIVA8 TotalTrasladosImpuestoIVA8 TotalTrasladosBaseIVA0 TotalTrasladosImpuestoIVA0 TotalTrasladosBaseIVAExento MontoTotalPagos</xsl:when>
        <xsl:when test="self::pago20:Pago">FechaPago FormaDePagoP MonedaP TipoCambioP Monto NumOperacion RfcEmisorCtaOrd NomBancoOrdExt CtaOrdenante RfcEmisorCtaBen CtaBeneficiario TipoCadPago CertPago CadPago SelloPago</xsl:when>
        <xsl:when test="self::pago20:DoctoRelacionado">IdDocumento Serie Folio MonedaDR EquivalenciaDR NumParcialidad ImpSaldoAnt ImpPagado ImpSaldoInsoluto ObjetoImpDR</xsl:when>
        <xsl:when test="self::pago20:RetencionDR or self::pago20:TrasladoDR">BaseDR ImpuestoDR TipoFactorDR TasaOCuotaDR ImporteDR</xsl:when>
        <xsl:when test="self::pago20:RetencionP or self::pago20:TrasladoP">BaseP ImpuestoP TipoFactorP TasaOCuotaP ImporteP</xsl:when>
        <xsl:when test="self::nomina12:Nomina">Version TipoNomina FechaPago FechaInicialPago FechaFinalPago NumDiasPagados TotalPercepciones TotalDeducciones TotalOtrosPagos</xsl:when>
        <xsl:when test="self::nomina12:Emisor">Curp RegistroPatronal RfcPatronOrigen</xsl:when>
        <xsl:when test="self::nomina12:Receptor">Curp NumSeguridadSocial FechaInicioRelLaboral Antigüedad TipoContrato Sindicalizado TipoJornada TipoRegimen NumEmpleado Departamento Puesto RiesgoPuesto PeriodicidadPago Banco CuentaBancaria SalarioBaseCotApor SalarioDiarioIntegrado ClaveEntFed</xsl:when>
        <xsl:when test="self::nomina12:Percepciones">TotalSueldos TotalSeparacionIndemnizacion TotalJubilacionPensionRetiro TotalGravado TotalExento</xsl:when>
        <xsl:when test="self::nomina12:Percepcion">TipoPercepcion Clave Concepto ImporteGravado ImporteExento</xsl:when>
        <xsl:when test="self::nomina12:SeparacionIndemnizacion">TotalPagado NumAñosServicio UltimoSueldoMensOrd IngresoAcumulable IngresoNoAcumulable</xsl:when>
        <xsl:when test="self::nomina12:Deducciones">TotalOtrasDeducciones TotalImpuestosRetenidos</xsl:when>
        <xsl:when test="self::nomina12:Deduccion or self::nomina12:OtroPago">TipoDeduccion TipoOtroPago Clave Concepto Importe</xsl:when>
        <xsl:when test="self::nomina12:Incapacidad">DiasIncapacidad TipoIncapacidad ImporteMonetario</xsl:when>
        <xsl:when test="self::cartaporte31:CartaPorte">Version IdCCP TranspInternac EntradaSalidaMerc PaisOrigenDestino ViaEntradaSalida TotalDistRec RegistroISTMO UbicacionPoloOrigen UbicacionPoloDestino</xsl:when>
        <xsl:when test="self::cartaporte31:Ubicacion">TipoUbicacion IDUbicacion RFCRemitenteDestinatario NombreRemitenteDestinatario NumRegIdTrib ResidenciaFiscal NumEstacion NombreEstacion NavegacionTrafico FechaHoraSalidaLlegada TipoEstacion DistanciaRecorrida</xsl:when>
        <xsl:when test="self::cartaporte31:Domicilio">Calle NumeroExterior NumeroInterior Colonia Localidad Referencia Municipio Estado Pais CodigoPostal</xsl:when>
        <xsl:when test="self::cartaporte31:Mercancias">PesoBrutoTotal UnidadPeso PesoNetoTotal NumTotalMercancias CargoPorTasacion LogisticaInversaRecoleccionDevolucion</xsl:when>
        <xsl:when test="self::cartaporte31:Mercancia">BienesTransp ClaveSTCC Descripcion Cantidad ClaveUnidad Unidad Dimensiones MaterialPeligroso CveMaterialPeligroso Embalaje DescripEmbalaje SectorCOFEPRIS NombreIngredienteActivo NomQuimico DenominacionGenericaProd DenominacionDistintivaProd Fabricante FechaCaducidad LoteMedicamento FormaFarmaceutica CondicionesEspTransp RegistroSanitarioFolioAutorizacion PermisoImportacion FolioImpoVUCEM NumCAS RazonSocialEmpImp NumRegSanPlagCOFEPRIS DatosFabricante DatosFormulador DatosMaquilador UsoAutorizado PesoEnKg ValorMercancia Moneda FraccionArancelaria UUIDComercioExt TipoMateria DescripcionMateria</xsl:when>
        <xsl:when test="self::cartaporte31:Autotransporte">PermSCT NumPermisoSCT</xsl:when>
        <xsl:when test="self::cartaporte31:IdentificacionVehicular">ConfigVehicular PesoBrutoVehicular PlacaVM AnioModeloVM</xsl:when>
        <xsl:when test="self::cartaporte31:Seguros">AseguraRespCivil PolizaRespCivil AseguraMedAmbiente PolizaMedAmbiente AseguraCarga PolizaCarga PrimaSeguro</xsl:when>
        <xsl:when test="self::cartaporte31:TiposFigura">TipoFigura RFCFigura NumLicencia NombreFigura NumRegIdTribFigura ResidenciaFiscalFigura</xsl:when>
      </xsl:choose>
    </xsl:variable>
    <xsl:choose>
      <xsl:when test="string($orden)">
        <xsl:call-template name="atributos">
          <xsl:with-param name="lista" select="concat($orden, ' ')"/>
        </xsl:call-template>
      </xsl:when>
      <xsl:otherwise>
        <xsl:apply-templates select="@*[namespace-uri() = '']"/>
      </xsl:otherwise>
    </xsl:choose>
    <xsl:apply-templates select="*"/>
  </xsl:template>

  <!-- Los atributos del nodo actual en el orden de la lista (nombres separados por espacio). -->
  <xsl:template name="atributos">
    <xsl:param name="lista"/>
    <xsl:if test="$lista">
      <xsl:apply-templates select="@*[local-name() = substring-before($lista, ' ')]"/>
      <xsl:call-template name="atributos">
        <xsl:with-param name="lista" select="substring-after($lista, ' ')"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
