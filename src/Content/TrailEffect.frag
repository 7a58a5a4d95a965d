// TrailEffect fragment shader: U is the travelled distance when the point was laid, so
// LeadDistance - U is how far behind the head it is. Nothing is drawn past TrailLength.
// ps_uniforms_vec4 holds TrailLength (0) and LeadDistance (1).
uniform vec4 ps_uniforms_vec4[2];
uniform sampler2D ps_s0;
varying vec4 vTexCoord0;

void main()
{
	float age = ps_uniforms_vec4[1].x - vTexCoord0.x;
	if (age > ps_uniforms_vec4[0].x)
	{
		discard;
	}
	gl_FragColor = texture2D(ps_s0, vec2(age / ps_uniforms_vec4[0].x, vTexCoord0.y));
}
